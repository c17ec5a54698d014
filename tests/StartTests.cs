/*
 * Starts the server with command-line settings and checks what it logs on startup. It then checks
 * that a setting that fails to parse stops startup with the exception in the log, before users
 * load or listening begins.
 */
using System.IO;
using Base;
using Xunit;

namespace Server.Tests;

public class StartTests
{
    [Fact]
    public void Start_LogsSettingsAndData_AndListens()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.", "DeveloperMode=true", "NetworkTimeout=3000");
        // The expected keyword count comes from the data file's line count, so it follows the file
        // when its contents change.
        int keywordCount = File.ReadAllLines(Path.Combine(server.DataDir, "Keywords_DE.txt")).Length;
        Assert.Contains($"Version: {ServerVersionInfo.Version}", server.Log);
        Assert.Contains("DeveloperMode: True", server.Log);
        Assert.Contains("NetworkTimeout: 3000", server.Log);
        Assert.Contains("RouterPublicIP: 127.0.0.1 ", server.Log);
        Assert.Contains("RouterRecordIP: 127.0.0.1 ", server.Log);
        Assert.Contains("Loaded 27 users from the RegisteredUsers file.", server.Log);
        Assert.Contains($"Found {keywordCount} unique keywords.", server.Log);
        Assert.Contains($"LocalEndPoint: {BaseLogic.GetHostIPObject()}:{BaseDataBase.BasePort} ", server.Log);
        // Startup must leave this user's data file in the data directory.
        Assert.True(File.Exists(Path.Combine(server.DataDir, "User10027.txt")));
    }

    [Fact]
    public void Start_EndsWithTheExceptionLogged_WhenNetworkTimeoutIsNotANumber()
    {
        using ServerProcess server = new ServerProcess().Start("System.FormatException", "NetworkTimeout=soon");
        Assert.DoesNotContain("Loaded 27 users", server.Log);
        Assert.DoesNotContain("Server is listening.", server.Log);
    }
}
