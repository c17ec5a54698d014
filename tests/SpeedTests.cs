/*
 * Checks the speed check that comes right after login. In the first test, a client sends numbered
 * speed sparks; each must come back with the same number and size, and after the final one the
 * server logs a summary and moves the client on to chat. In the second test, a client that sends a
 * wrong first number, or reports a failed check, is dropped before chat.
 */
using System;
using Base;
using Xunit;

namespace Server.Tests;

public class SpeedTests
{
    [Fact]
    public void SpeedCheck_EchoesTheSparks_LogsTheSummary_AndHandsOverToTheChat()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.");
        using TestClient client = new TestClient();
        client.Login("AAA", "1111");
        // TimeSpan ticks are 100 ns, so 40 ms is 400,000 ticks.
        long deltaTicks = TimeSpan.FromMilliseconds(40).Ticks;
        for (int number = 0; number < 4; number++)
        {
            // Only the spark numbered 3 carries IsFinal = 1, so the check ends after four round
            // trips.
            client.StreamContext.Write(new SpeedUpSpark { Number = number, SparkSize = 100, IsFinal = (byte)(number == 3 ? 1 : 0), DeltaTicks = deltaTicks, CheckPassed = 1 });
            SpeedDownSpark answer = client.Read<SpeedDownSpark>();
            Assert.Equal(number, answer.Number);
            Assert.Equal(100, answer.SparkSize);
        }
        // The expected summary is built by the server's own calculator, so the test does not
        // hard-code its text.
        server.WaitForLog(NetworkMetricCalculator.GetSummary(deltaTicks, 3, 100));
        ChatDownSpark chat = client.Read<ChatDownSpark>();
        Assert.Equal(1, chat.ActiveUserCount);
        // The name array has six slots, and with one user only the first holds a name.
        Assert.Equal(new[] { "AAA", "", "", "", "", "" }, chat.ActiveUserNames);
    }

    [Fact]
    public void SpeedCheck_EndsTheConnection_OnAWrongNumberOrAFailedCheck()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.");
        using TestClient wrongNumber = new TestClient();
        wrongNumber.Login("AAA", "1111");
        // The first test shows the count starts at 0, so a first spark numbered 1 gets no answer.
        wrongNumber.StreamContext.Write(new SpeedUpSpark { Number = 1 });
        Assert.ThrowsAny<Exception>(() => wrongNumber.Read<SpeedDownSpark>());

        using TestClient failed = new TestClient();
        failed.Login("BBB", "2222");
        failed.StreamContext.Write(new SpeedUpSpark { IsFinal = 1, DeltaTicks = 1, CheckPassed = 0 });
        // A failed check is still answered with a speed spark; only the hand-over to chat is
        // refused.
        failed.Read<SpeedDownSpark>();
        Assert.ThrowsAny<Exception>(() => failed.Read<ChatDownSpark>());
        server.WaitForLog("CheckPassed: False");
    }
}
