/*
 * Starts the server: it configures console logging, reads DeveloperMode and NetworkTimeout from
 * the command line, switches texts to German, and logs the router's public IP next to the IP the
 * DDNS hostname resolves to. It then loads the user database and the server certificate and runs
 * the gate thread. Any exception from these steps is logged and ends startup.
 */
using Base;
using System;
using System.Net.Sockets;
using System.Threading;

namespace Server
{
    public class ServerProgram
    {
        #region  Methods
        /// <summary>
        /// Defines the entry point of the application: the server.
        /// </summary>
        /// <param name="args">An array of arguments passed to the server.</param>
        public static void Main(string[] args)
        {
            try
            {
                Thread.CurrentThread.Name = "main";
                Logger.Instance = Logger.CreateConsoleLogger(100);
                Logger.RelativeTimestamp = true;
                Logger.LogThreadName = true;
                Logger.Log($"Version: {ServerVersionInfo.Version}");
                CLI.Read(args, "DeveloperMode", out string cliDeveloperMode, "false");
                // TryParse leaves IsDeveloperMode false when the value is neither true nor false.
                bool.TryParse(cliDeveloperMode, out AppState.IsDeveloperMode);
                Logger.Log($"DeveloperMode: {AppState.IsDeveloperMode}");

                CLI.Read(args, "NetworkTimeout", out string cliNetworkTimeout, "5000");
                // One value sets both the read and write timeouts; a non-numeric value makes
                // int.Parse throw FormatException, which the catch below logs.
                GenericStream.GeneralReadTimeout = GenericStream.GeneralWriteTimeout = int.Parse(cliNetworkTimeout);
                Logger.Log($"NetworkTimeout: {GenericStream.GeneralReadTimeout}");

                LD.SwitchLanguageToGerman();

                string routerPublicIP = RouterService.GetRouterPublicIP();
                Logger.Log("RouterPublicIP: " + routerPublicIP + " // The public IP of my router seen from the internet. Should match the RouterRecordIP.");
                string routerRecordIP = BaseLogic.GetHostIPObject(BaseDataBase.DDNSHostname)?.ToString();
                Logger.Log("RouterRecordIP: " + routerRecordIP + " // The IP in the NOIP DNS record. Should match the RouterPublicIP.");

                DataBase.Init();

                CLI.Read(args, "CertPath", out string certPath, @"Server1.pfx");
                CLI.Read(args, "CertPassword", out string certPassword, "<certificate-password>");
                ServerCert.Init(certPath, certPassword);

                GateThread gateThread = new GateThread();
                gateThread.Run();
            }
            catch (Exception e)
            {
                Logger.Log(ExceptionAnalyzer.Analyze(e).Text);
            }
            // Runs after success or failure alike, keeping the console open until Enter is
            // pressed.
            Console.ReadLine();
        }
        #endregion
    }
}
