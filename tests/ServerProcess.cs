/*
 * Runs the built server as a separate dotnet process for end-to-end tests. It runs from a private
 * temporary folder holding copies of the Server and Base binaries and the Data files, so a test
 * can change data without affecting others. Start creates a fresh self-signed certificate and
 * launches the Python public-IP script. It points the server at that script through
 * PUBLIC_IP_SERVICE_URL, then gathers the server's standard output as log lines. WaitForLog polls
 * that log, and Dispose kills both processes and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // every server takes the one BasePort

namespace Server.Tests;

/// <summary>
/// Runs the server as the README starts it, from a copy of its build in a folder of its own, with
/// the public-IP stand-in from stubs/ and a certificate made here.
/// </summary>
public sealed class ServerProcess : IDisposable
{
    public const string CertPassword = "test";

    public readonly string Folder = Directory.CreateTempSubdirectory("server").FullName;
    private readonly List<string> lines = new();
    private Process server, publicIPService;

    public ServerProcess()
    {
        // Every Server.* file and Base.dll beside the tests is copied, so "dotnet Server.dll" runs
        // in the folder on its own.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "Server.*").Append(Path.Combine(AppContext.BaseDirectory, "Base.dll")))
            File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        Directory.CreateDirectory(DataDir);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data")))
            File.Copy(file, Path.Combine(DataDir, Path.GetFileName(file)));
    }

    public string DataDir => Path.Combine(Folder, "Data");
    /// <summary>
    /// The lines list is filled from the output-reading thread, so it is read under the same lock.
    /// </summary>
    public string Log { get { lock (lines) return string.Join("\n", lines); } }

    private static string RepositoryFile(string name)
    {
        DirectoryInfo directory = new(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, name)))
            directory = directory.Parent;
        return Path.Combine(directory.FullName, name);
    }

    /// <summary>
    /// A score file holds the raw four bytes of an int in the machine's byte order, not text, e.g.
    /// 7 is 07 00 00 00 on a little-endian machine.
    /// </summary>
    public int ScoreFile(long userId) => BitConverter.ToInt32(File.ReadAllBytes(Path.Combine(DataDir, $"User{userId}.txt")));
    public void WriteScoreFile(long userId, int score) => File.WriteAllBytes(Path.Combine(DataDir, $"User{userId}.txt"), BitConverter.GetBytes(score));

    /// <summary>
    /// Starts the server with the given options and a certificate made here (an option CertPath
    /// comes first and wins), and waits for the text in its log.
    /// </summary>
    public ServerProcess Start(string waitFor, params string[] options)
    {
        string certPath = Path.Combine(Folder, "Server1.pfx");
        CreateCertificate(certPath);
        // The script gets the argument 0, and its first output line is read as the port it listens
        // on.
        publicIPService = Process.Start(new ProcessStartInfo("python3", $"\"{RepositoryFile("stubs/public_ip_service.py")}\" 0") { RedirectStandardOutput = true });
        string port = publicIPService.StandardOutput.ReadLine();
        ProcessStartInfo startInfo = new("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardInput = true };
        // The arguments are Server.dll, then the caller's options, then this certificate's
        // CertPath and CertPassword. A CertPath from the caller therefore comes first.
        foreach (string argument in options.Prepend("Server.dll").Append($"CertPath={certPath}").Append($"CertPassword={CertPassword}"))
            startInfo.ArgumentList.Add(argument);
        startInfo.Environment["PUBLIC_IP_SERVICE_URL"] = $"http://127.0.0.1:{port}/";
        // With localhost as the DDNS name, the server's host lookup resolves to this machine.
        startInfo.Environment["SERVER_DDNS_HOSTNAME"] = "localhost";
        server = new Process { StartInfo = startInfo };
        // The handler runs once per output line on another thread. A null Data marks the end of
        // the output and is skipped.
        server.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        server.Start();
        server.BeginOutputReadLine();
        WaitForLog(waitFor);
        return this;
    }

    public void WaitForLog(string text)
    {
        // The log is polled up to 200 times every 50 ms, about 10 s in all. The assert then fails
        // the test if the text never appeared.
        for (int i = 0; i < 200 && !Log.Contains(text); i++)
            Thread.Sleep(50);
        Assert.Contains(text, Log);
    }

    private static void CreateCertificate(string path)
    {
        using RSA rsa = RSA.Create(2048);
        // A 2048-bit RSA self-signed certificate for CN=localhost, valid from one day ago to one
        // day ahead, so it is already valid when the server loads it. It is saved as PFX under
        // CertPassword.
        CertificateRequest request = new("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, CertPassword));
    }

    public void Dispose()
    {
        foreach (Process process in new[] { server, publicIPService }.Where(p => p != null))
        {
            // Kill(true) also ends the process's child processes. Waiting for exit lets go of the
            // files before the folder is deleted.
            process.Kill(true);
            process.WaitForExit();
        }
        Directory.Delete(Folder, true);
    }
}
