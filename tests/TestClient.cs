/*
 * Each test client opens its own connection, and Read fills a fresh spark from the stream. Login
 * first takes the server's opening intent spark and then sends the credentials. JoinChat also
 * passes the speed check and starts a background thread. That thread answers every chat spark,
 * keeps each one for WaitFor, and takes its replies from the queue that Send fills. ChatEnds needs
 * a client made by JoinChat, since only JoinChat sets chatThread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using Base;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Plays the client: connects to the server's address and port, over TLS when the server has a
/// certificate, and talks sparks through a StreamContext.
/// </summary>
public sealed class TestClient : IDisposable
{
    private readonly TcpClient tcpClient = new();
    public readonly StreamContext StreamContext;
    /// <summary>
    /// A concurrent queue, because the test thread enqueues while the chat thread dequeues.
    /// </summary>
    private readonly ConcurrentQueue<ChatUpSpark> toSend = new();
    /// <summary>
    /// A plain list, so both the chat thread and WaitFor lock it.
    /// </summary>
    private readonly List<ChatDownSpark> received = new();
    private Thread chatThread;
    /// <summary>
    /// Returns false if the chat thread is still running after 10 s.
    /// </summary>
    public bool ChatEnds() => chatThread.Join(10000);

    public TestClient(bool tls = true)
    {
        // With these timeouts, a silent server makes Read throw after 10 s instead of hanging the
        // test.
        tcpClient.ReceiveTimeout = tcpClient.SendTimeout = 10000;
        tcpClient.Connect(BaseLogic.GetHostIPObject(), BaseDataBase.BasePort);
        Stream stream = tcpClient.GetStream();
        if (tls)
        {
            // The certificate is accepted when its subject is CN=localhost, whatever the chain
            // check reports.
            SslStream sslStream = new(stream, false, (_, certificate, _, _) => certificate.Subject == "CN=localhost");
            sslStream.AuthenticateAsClient("localhost");
            stream = sslStream;
        }
        StreamContext = new StreamContext(stream);
    }

    public T Read<T>() where T : class, new()
    {
        T spark = new();
        StreamContext.Read(ref spark);
        return spark;
    }

    public LoginDownSpark Login(string userName, string password, int clientVersion = 109)
    {
        // The server opens with an intent spark, which must be read off first; otherwise Login
        // would return it in place of the login reply.
        Read<IntentDownSpark>();
        StreamContext.Write(new LoginUpSpark { Intent = IntentHelper.Login, ClientVersion = clientVersion, UserName = userName, HashedPassword = Encryptor.Instance.Encrypt(password) });
        return Read<LoginDownSpark>();
    }

    /// <summary>
    /// Logs in, passes the speed check with one final spark and answers each chat spark from then
    /// on: with the next queued spark, else an idle one.
    /// </summary>
    public static TestClient JoinChat(string userName, string password)
    {
        TestClient client = new();
        Assert.Equal(LoginStateHelper.PasswordCorrect, client.Login(userName, password).LoginState);
        // A single spark with IsFinal and CheckPassed set ends the check at once.
        client.StreamContext.Write(new SpeedUpSpark { IsFinal = 1, CheckPassed = 1, DeltaTicks = 1 });
        client.Read<SpeedDownSpark>();
        // A background thread, so a chat loop still running does not keep the test process alive.
        client.chatThread = new Thread(client.Chat) { IsBackground = true };
        client.chatThread.Start();
        return client;
    }

    private void Chat()
    {
        try
        {
            while (true)
            {
                // Replies run in lockstep, one up spark for each down spark received.
                ChatDownSpark chatDownSpark = Read<ChatDownSpark>();
                lock (received)
                    received.Add(chatDownSpark);
                if (!toSend.TryDequeue(out ChatUpSpark chatUpSpark))
                    chatUpSpark = new ChatUpSpark();
                StreamContext.Write(chatUpSpark);
            }
        }
        catch (Exception)
        {
            // The server closed the connection.
        }
    }

    public void Send(ChatUpSpark chatUpSpark) => toSend.Enqueue(chatUpSpark);

    public ChatDownSpark WaitFor(Func<ChatDownSpark, bool> predicate)
    {
        // 200 polls of 50 ms give up after about 10 s.
        for (int i = 0; i < 200; i++)
        {
            lock (received)
            {
                // Matched sparks stay in the list, so a second call with the same predicate
                // returns the same earliest spark.
                ChatDownSpark match = received.FirstOrDefault(predicate);
                if (match != null)
                    return match;
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException("No such chat spark arrived.");
    }

    /// <summary>
    /// Closing the connection makes the chat thread's Read throw, which ends its loop.
    /// </summary>
    public void Dispose() => tcpClient.Dispose();
}
