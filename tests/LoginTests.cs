using System;
using Base;
using Xunit;

namespace Server.Tests;

public class LoginTests
{
    [Fact]
    public void Login_AnswersEachLoginState()
    {
        using ServerProcess server = new ServerProcess();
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
        Assert.Equal(LoginStateHelper.ClientVersionOutDated, outdated.Login("BBB", "2222", GateThread.MinimumClientVersion - 1).LoginState);
        using TestClient again = new TestClient();
        Assert.Equal(LoginStateHelper.AlreadyActive, again.Login("AAA", "1111").LoginState);
    }

    [Fact]
    public void Login_WorksOverThePlainStream_WithoutACertificateFile()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.", "CertPath=missing.pfx");
        using TestClient client = new TestClient(tls: false);
        Assert.Equal(LoginStateHelper.PasswordCorrect, client.Login("AAA", "1111").LoginState);
        server.WaitForLog("StreamInfo: plain");
    }
}

public class SpeedTests
{
    [Fact]
    public void SpeedCheck_EchoesTheSparks_LogsTheSummary_AndHandsOverToTheChat()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.");
        using TestClient client = new TestClient();
        client.Login("AAA", "1111");
        long deltaTicks = TimeSpan.FromMilliseconds(40).Ticks;
        for (int number = 0; number < 4; number++)
        {
            client.StreamContext.Write(new SpeedUpSpark { Number = number, SparkSize = 100, IsFinal = (byte)(number == 3 ? 1 : 0), DeltaTicks = deltaTicks, CheckPassed = 1 });
            SpeedDownSpark answer = client.Read<SpeedDownSpark>();
            Assert.Equal(number, answer.Number);
            Assert.Equal(100, answer.SparkSize);
        }
        server.WaitForLog(NetworkMetricCalculator.GetSummary(deltaTicks, 3, 100));
        ChatDownSpark chat = client.Read<ChatDownSpark>();
        Assert.Equal(1, chat.ActiveUserCount);
        Assert.Equal(new[] { "AAA", "", "", "", "", "" }, chat.ActiveUserNames);
    }

    [Fact]
    public void SpeedCheck_EndsTheConnection_OnAWrongNumberOrAFailedCheck()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.");
        using TestClient wrongNumber = new TestClient();
        wrongNumber.Login("AAA", "1111");
        wrongNumber.StreamContext.Write(new SpeedUpSpark { Number = 1 });
        Assert.ThrowsAny<Exception>(() => wrongNumber.Read<SpeedDownSpark>());

        using TestClient failed = new TestClient();
        failed.Login("BBB", "2222");
        failed.StreamContext.Write(new SpeedUpSpark { IsFinal = 1, DeltaTicks = 1, CheckPassed = 0 });
        failed.Read<SpeedDownSpark>();
        Assert.ThrowsAny<Exception>(() => failed.Read<ChatDownSpark>());
        server.WaitForLog("CheckPassed: False");
    }
}
