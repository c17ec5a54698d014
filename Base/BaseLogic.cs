using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Base;

public class BaseLogic
{
    /// <summary>
    /// Returns the first IPv4 address of the host name, null when it does not resolve; with no
    /// name, that of this machine.
    /// </summary>
    public static IPAddress GetHostIPObject(string hostName = "")
    {
        try
        {
            return Dns.GetHostAddresses(hostName).FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
        }
        catch (SocketException)
        {
            return null;
        }
    }
    /// <summary>
    /// False when a TCP listener already holds the port.
    /// </summary>
    public static bool IsPortAvailable(int port)
    {
        return !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endPoint => endPoint.Port == port);
    }
    public static void LogHostInfo()
    {
        string hostName = Dns.GetHostName();
        Logger.Log($"HostName: {hostName}");
        foreach (IPAddress address in Dns.GetHostAddresses(hostName))
            Logger.Log($"HostAddress: {address}");
    }
}
