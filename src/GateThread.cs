/*
 * Runs the server's accept loop on a background thread named "gate". It checks that the base port
 * is free, logs host details, and then listens on the host IP, accepting one TCP client at a time.
 * Each client gets a stream context from StreamFactory with the server certificate, receives an
 * IntentDownSpark, and must answer with a LoginUpSpark. A login request is refused with a
 * LoginDownSpark state when the game has started, the client version is too old, the credentials
 * fail or the user is already active. On success the user id and stored score are sent and the
 * context is handed to a speed thread; otherwise the context is disposed before the next client is
 * accepted.
 */
namespace Server;

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Base;

public class GateThread
{
    private Thread Thread;
    private TcpListener TcpListener;
    /// <summary>
    /// Login requests whose ClientVersion is below this value, for example 107, get
    /// ClientVersionOutDated; 108 and above pass this check.
    /// </summary>
    public const int MinimumClientVersion = 108;
    
    public void Run()
    {
        // Run returns right away; all listening and login handling happen on this separate thread.
        Thread = new Thread(RunGate);
        Thread.Name = "gate";
        Thread.Start();
    }
        
    private void RunGate()
    {
        // If the port is taken, the thread ends here without creating a listener, so this class
        // accepts no clients.
        if (!BaseLogic.IsPortAvailable(BaseDataBase.BasePort))
        {
            Logger.Log($"The port {BaseDataBase.BasePort} is in use by another process. The server will not start.");
            return;
        }
        
        BaseLogic.LogHostInfo();    
        IPAddress ipAddress = BaseLogic.GetHostIPObject();
        Logger.Log($"ServerLocalIP: {ipAddress} // The server's LAN IP.");
            
        int port = BaseDataBase.BasePort;
        Logger.Log($"ServerPort: {port} // The server's port.");
            
        TcpListener = new TcpListener(ipAddress, port);
        Logger.Log($"LocalEndPoint: {TcpListener.LocalEndpoint} // The TCP listeners local endpoint. Should be the combination of ServerLocalIP and ServerPort.");
            
        TcpListener.Start();
        Logger.Log("Server is listening.");
        Logger.Log($"Server.LocalEndPoint: {TcpListener.Server.LocalEndPoint} // The TCP listeners socket local endpoint. Should be the combination of ServerLocalIP and ServerPort.");

        while (true)
        {
            Logger.Log("Wait for next client.");
            
            // Blocks until a client connects; clients are handled one after another, so the next
            // connection waits until this one's login exchange finishes.
            TcpClient tcpClient = TcpListener.AcceptTcpClient();
            var serverCert = ServerCert.ServerCertObject;
            StreamContext streamContext = null;
            try
            {
                Logger.Log("Open stream context.");
                streamContext = StreamFactory.CreateContext(tcpClient, serverCert);
                Logger.Log($"StreamInfo: {streamContext.Info}");
                Logger.Log($"Client.LocalEndpoint: {tcpClient.Client.LocalEndPoint} // The IP should be the local hostname. The port is randomly selected.");
                Logger.Log($"Client.RemoteEndPoint: {tcpClient.Client.RemoteEndPoint} // IP and port should match the target data.");
                
                // Send the very first packet to check-in to the server.
                IntentDownSpark intentSpark = new IntentDownSpark();
                streamContext.Write(intentSpark);

                // Get the first packet from the client to learn its intent.
                LoginUpSpark fromClient = new LoginUpSpark();
                streamContext.Read(ref fromClient);
                // Any other intent gets no reply, and the context is disposed in finally.
                if (fromClient.Intent == IntentHelper.Login)
                {
                    // Each rejection below writes one LoginDownSpark and then continues; continue
                    // still runs finally, which disposes the context before the next accept.
                    if (DataBase.GameData.IsStarted)
                    {
                        LoginDownSpark loginDownSpark = new LoginDownSpark();
                        loginDownSpark.LoginState = LoginStateHelper.GameAlreadyStarted;
                        streamContext.Write(loginDownSpark);
                        continue; // Client will send a new packet.
                    }

                    if (fromClient.ClientVersion < MinimumClientVersion)
                    {
                        LoginDownSpark loginDownSpark = new LoginDownSpark();
                        loginDownSpark.LoginState = LoginStateHelper.ClientVersionOutDated;
                        streamContext.Write(loginDownSpark);
                        continue; // Client will send a new packet.
                    }
                    
                    // On success, userId is used both for the active check and to look up the
                    // score in UserFileTable.
                    if (!DataBase.TryAuthenticateUser(fromClient.UserName, fromClient.HashedPassword, out long userId))
                    {
                        LoginDownSpark loginDownSpark = new LoginDownSpark();
                        loginDownSpark.LoginState = LoginStateHelper.PasswordIncorrect;
                        streamContext.Write(loginDownSpark);
                        continue; // Client will send a new packet.
                    }

                    if (DataBase.IsUserActive(userId))
                    {
                        LoginDownSpark loginDownSpark = new LoginDownSpark();
                        loginDownSpark.LoginState = LoginStateHelper.AlreadyActive; // Already active. You can not connect more than once with the same id.
                        streamContext.Write(loginDownSpark);
                        continue; // Client will send a new packet.
                    }

                    if (fromClient.Intent == IntentHelper.Login)
                    {
                        LoginDownSpark loginDownSpark = new LoginDownSpark();
                        loginDownSpark.LoginState = LoginStateHelper.PasswordCorrect;
                        loginDownSpark.UserId = userId;
                        loginDownSpark.Score = DataBase.UserFileTable[userId].Score;

                        streamContext.Write(loginDownSpark);

                        // Starts the per-user speed thread with this same context; clearing the
                        // local variable next keeps finally from disposing it.
                        DataBase.StartSpeedThread(userId, streamContext);
                        streamContext = null; // Then the speed thread owns the context.
                    } 
                }
            }
            catch (Exception e)
            {
                // A failure in one client's exchange is logged, and the loop goes on to accept the
                // next client.
                Logger.Log(ExceptionAnalyzer.Analyze(e).Text);
            }
            finally
            {
                // Null when CreateContext threw or after the hand-off to the speed thread.
                if (streamContext != null)
                {
                    streamContext.Dispose();
                    streamContext.PreventDisposal = false;
                }
            }
        }
    }
}
