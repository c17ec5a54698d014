/*
 * Tests each login answer against a real server process, and tests that login still works over an
 * unencrypted stream when the certificate file is missing.
 */
using Base;
using Xunit;

namespace Server.Tests;

public class LoginTests
{
    [Fact]
    public void Login_AnswersEachLoginState()
    {
        using ServerProcess server = new ServerProcess();
        // A score of 7 is seeded for user 10001 before start, so the answer to AAA's login shows
        // that the server read that file.
        server.WriteScoreFile(10001, 7);
        server.Start("Server is listening.");

        using TestClient aaa = new TestClient();
        LoginDownSpark correct = aaa.Login("AAA", "1111");
        Assert.Equal(LoginStateHelper.PasswordCorrect, correct.LoginState);
        Assert.Equal(10001, correct.UserId);
        Assert.Equal(7, correct.Score);

        using TestClient wrongPassword = new TestClient();
        Assert.Equal(LoginStateHelper.PasswordIncorrect, wrongPassword.Login("BBB", "1111").LoginState);
        using TestClient outdated = new TestClient();
        // BBB's password is correct here, so the refusal comes only from the client version, which
        // is one below GateThread.MinimumClientVersion.
        Assert.Equal(LoginStateHelper.ClientVersionOutDated, outdated.Login("BBB", "2222", GateThread.MinimumClientVersion - 1).LoginState);
        using TestClient again = new TestClient();
        // AAA is still logged in through aaa, so a second login answers AlreadyActive.
        Assert.Equal(LoginStateHelper.AlreadyActive, again.Login("AAA", "1111").LoginState);
    }

    /// <summary>
    /// CLI.Read takes the first matching argument, so CertPath=missing.pfx wins over the CertPath
    /// that Start appends. The server must then serve plain TCP and log "StreamInfo: plain".
    /// </summary>
    [Fact]
    public void Login_WorksOverThePlainStream_WithoutACertificateFile()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.", "CertPath=missing.pfx");
        using TestClient client = new TestClient(tls: false);
        Assert.Equal(LoginStateHelper.PasswordCorrect, client.Login("AAA", "1111").LoginState);
        server.WaitForLog("StreamInfo: plain");
    }
}
