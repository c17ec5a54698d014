using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Base;

/// <summary>
/// The timeouts in milliseconds that every client stream gets.
/// </summary>
public class GenericStream
{
    public static int GeneralReadTimeout = 5000;
    public static int GeneralWriteTimeout = 5000;
}

public class StreamFactory
{
    /// <summary>
    /// With a certificate, TLS authenticated as server; without one, the plain stream.
    /// </summary>
    public static StreamContext CreateContext(TcpClient tcpClient, X509Certificate2 certificate)
    {
        tcpClient.ReceiveTimeout = GenericStream.GeneralReadTimeout;
        tcpClient.SendTimeout = GenericStream.GeneralWriteTimeout;
        Stream stream = tcpClient.GetStream();
        if (certificate != null)
        {
            SslStream sslStream = new SslStream(stream);
            sslStream.AuthenticateAsServer(certificate);
            stream = sslStream;
        }
        return new StreamContext(stream);
    }
}

/// <summary>
/// Sends and receives sparks over a stream. A spark goes as its length (4 bytes) and then its
/// public fields in declaration order.
/// </summary>
public class StreamContext : IDisposable
{
    private const int BufferSize = 1 << 16;
    private readonly Stream Stream;
    private readonly byte[] ReadBuffer = new byte[BufferSize];
    private readonly byte[] WriteBuffer = new byte[BufferSize];
    /// <summary>
    /// While true, Dispose leaves the stream open for the thread it is handed to.
    /// </summary>
    public bool PreventDisposal;
    public string Info { get; }

    public StreamContext(Stream stream)
    {
        Stream = stream;
        Info = stream is SslStream sslStream ? $"{sslStream.SslProtocol}, {sslStream.NegotiatedCipherSuite}" : "plain";
    }

    public void Write<T>(T spark)
    {
        using BinaryWriter writer = new BinaryWriter(new MemoryStream(WriteBuffer));
        writer.Write(0); // the length, set below
        foreach (FieldInfo field in Fields<T>())
        {
            switch (field.GetValue(spark) ?? "")
            {
                case bool value: writer.Write(value); break;
                case byte value: writer.Write(value); break;
                case int value: writer.Write(value); break;
                case long value: writer.Write(value); break;
                case string value: writer.Write(value); break;
                case string[] values:
                    writer.Write(values.Length);
                    foreach (string value in values)
                        writer.Write(value ?? "");
                    break;
            }
        }
        int length = (int)writer.BaseStream.Position;
        BinaryPrimitives.WriteInt32LittleEndian(WriteBuffer, length - 4);
        Stream.Write(WriteBuffer, 0, length);
        Stream.Flush();
    }

    /// <summary>
    /// Fills the spark with the next one received; throws when the peer has closed the stream.
    /// </summary>
    public void Read<T>(ref T spark) where T : class
    {
        Stream.ReadExactly(ReadBuffer, 0, 4);
        int length = BinaryPrimitives.ReadInt32LittleEndian(ReadBuffer);
        Stream.ReadExactly(ReadBuffer, 0, length);
        using BinaryReader reader = new BinaryReader(new MemoryStream(ReadBuffer, 0, length));
        foreach (FieldInfo field in Fields<T>())
        {
            Type type = field.FieldType;
            field.SetValue(spark,
                type == typeof(bool) ? reader.ReadBoolean() :
                type == typeof(byte) ? reader.ReadByte() :
                type == typeof(int) ? reader.ReadInt32() :
                type == typeof(long) ? reader.ReadInt64() :
                type == typeof(string) ? reader.ReadString() :
                Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadString()).ToArray());
        }
    }

    private static FieldInfo[] Fields<T>()
    {
        return typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(field => field.MetadataToken).ToArray();
    }

    public void ZeroOutBuffers()
    {
        Array.Clear(ReadBuffer);
        Array.Clear(WriteBuffer);
    }

    public void Dispose()
    {
        if (!PreventDisposal)
            Stream.Dispose();
    }
}
