using System;
using System.Net.Sockets;
using System.Text;

namespace Base;

public class AnalyzeResult
{
    public string Text;
    /// <summary>
    /// The code of the first SocketException in the chain, e.g. ConnectionReset when the peer
    /// closed the connection; Success when there is none.
    /// </summary>
    public SocketError SocketErrorCode;
}

public class ExceptionAnalyzer
{
    /// <summary>
    /// Describes the exception and its inner ones: type, message and stack of each.
    /// </summary>
    public static AnalyzeResult Analyze(Exception e)
    {
        AnalyzeResult result = new AnalyzeResult();
        StringBuilder text = new StringBuilder();
        for (Exception exception = e; exception != null; exception = exception.InnerException)
        {
            text.AppendLine($"{exception.GetType().FullName}: {exception.Message}");
            text.AppendLine(exception.StackTrace);
            if (exception is SocketException socketException && result.SocketErrorCode == SocketError.Success)
                result.SocketErrorCode = socketException.SocketErrorCode;
        }
        result.Text = text.ToString();
        return result;
    }
}
