/*
 * End-to-end tests of the game rules against a real server. A start needs three players, and each
 * start tells every client the same game with exactly one imposter. Keywords and charges reach
 * everyone with rising progress. A game whose final charge names the imposter pays each insider
 * one point, both in memory and in the score files. A new match zeroes every score, and a player
 * leaving mid-game raises a technical issue and resets the game.
 */
using System;
using System.IO;
using System.Linq;
using Base;
using Xunit;

namespace Server.Tests;

public class GameTests
{
    private static readonly string[] Names = { "AAA", "BBB", "CCC" };
    private static readonly string[] Passwords = { "1111", "2222", "3333" };

    /// <summary>
    /// Logs in AAA, BBB and CCC in that order and waits until each client has seen all three as
    /// active, so later actions do not race the server's user list.
    /// </summary>
    private static TestClient[] JoinThree()
    {
        TestClient[] clients = Names.Select((name, i) => TestClient.JoinChat(name, Passwords[i])).ToArray();
        foreach (TestClient client in clients)
            client.WaitFor(s => s.ActiveUserCount == 3);
        return clients;
    }

    /// <summary>
    /// clients[0] asks for the start. Each client's GameStart spark is returned in the order of
    /// clients, so index i matches Names[i].
    /// </summary>
    private static ChatDownSpark[] StartGame(TestClient[] clients)
    {
        clients[0].Send(new ChatUpSpark { ClientAction = ClientChatThreadActionHelper.GameStart });
        return clients.Select(client => client.WaitFor(s => s.ServerAction == ServerActionHelper.GameStart)).ToArray();
    }

    [Fact]
    public void GameStart_NeedsThreePlayers_AndTellsEachClientTheGame()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.");
        using TestClient aaa = TestClient.JoinChat("AAA", "1111");
        using TestClient bbb = TestClient.JoinChat("BBB", "2222");
        aaa.WaitFor(s => s.ActiveUserCount == 2);
        aaa.Send(new ChatUpSpark { ClientAction = ClientChatThreadActionHelper.GameStart });
        // The refused start shows only in the server log: the refusal line appears and the start
        // line never does.
        server.WaitForLog("Can not start a game.");
        Assert.DoesNotContain("Start a game", server.Log);

        using TestClient ccc = TestClient.JoinChat("CCC", "3333");
        TestClient[] clients = { aaa, bbb, ccc };
        foreach (TestClient client in clients)
            client.WaitFor(s => s.ActiveUserCount == 3);
        ChatDownSpark[] starts = StartGame(clients);
        string[] keywords = File.ReadAllLines(Path.Combine(server.DataDir, "Keywords_DE.txt"));
        // All clients must agree on a player count of 3, progress 0, the same moving player and
        // the same search word. The search word must come from Keywords_DE.txt in the server's
        // data folder.
        Assert.All(starts, s => Assert.Equal((3, 0, starts[0].GameStart_MovingPlayerIndex, starts[0].GameStart_SearchWord),
            (s.GameStart_PlayerCount, s.GameStart_Progress, s.GameStart_MovingPlayerIndex, s.GameStart_SearchWord)));
        Assert.InRange(starts[0].GameStart_MovingPlayerIndex, 0, 2);
        Assert.Contains(starts[0].GameStart_SearchWord, keywords);
        // The imposter flag is 1 for exactly one of the three clients.
        Assert.Single(starts, s => s.GameStart_IsThisClientTheImposter == 1);
        foreach (TestClient client in clients)
            client.WaitFor(s => s.ChatMessage_Owner == "[Server]" && s.ChatMessage_Text == "Ein neues Spiel beginnt.");
    }

    [Fact]
    public void KeywordsAndCharges_ReachEveryone_AndTheFinalChargePaysTheWinners()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.");
        TestClient[] clients = JoinThree();
        ChatDownSpark[] starts = StartGame(clients);
        // Nine keyword rounds. Client k % 3 sends "Wort{k}" and progress becomes k + 1. The
        // related player index counts on from the moving player, e.g. with moving index 2 and k =
        // 4 it is (2 + 4) % 3 = 1.
        for (int k = 0; k < 9; k++)
        {
            clients[k % 3].Send(new ChatUpSpark { ClientAction = ClientChatThreadActionHelper.GameWord, ClientWord_KeyWord = $"Wort{k}" });
            foreach (TestClient client in clients)
            {
                ChatDownSpark word = client.WaitFor(s => s.ServerAction == ServerActionHelper.GameWord && s.GameWord_NewProgress == k + 1);
                Assert.Equal(($"Wort{k}", (starts[0].GameStart_MovingPlayerIndex + k) % 3), (word.GameWord_Keyword, word.GameWord_RelatedPlayerIndex));
            }
        }

        int imposter = Array.FindIndex(starts, s => s.GameStart_IsThisClientTheImposter == 1);
        // All three charges name the imposter. The first two bring progress 10 and 11; after the
        // third, only the summary is awaited.
        for (int i = 0; i < 3; i++)
        {
            clients[i].Send(new ChatUpSpark { ClientAction = ClientChatThreadActionHelper.GameCharge, ClientCharge_UserName = Names[imposter] });
            if (i < 2)
                foreach (TestClient client in clients)
                    client.WaitFor(s => s.ServerAction == ServerActionHelper.GameCharge && s.GameCharge_NewProgress == 10 + i);
        }
        for (int i = 0; i < 3; i++)
        {
            ChatDownSpark summary = clients[i].WaitFor(s => s.ServerAction == ServerActionHelper.GameSummary);
            // With the imposter caught, every summary has progress 12 and result 1. Insiders get
            // payoff and score 1, the imposter 0. The test takes user id 10001 + i as the id of
            // client i and checks that user's score file.
            int payoff = i == imposter ? 0 : 1;
            Assert.Equal((12, (byte)1, payoff, payoff), (summary.GameSummary_NewProgress, summary.GameSummary_EndResult, summary.GameSummary_Payoff, summary.GameSummary_Score));
            Assert.Equal(payoff, server.ScoreFile(10001 + i));
        }
        clients[0].WaitFor(s => s.ChatMessage_Owner == "[Server]" && s.ChatMessage_Text.StartsWith("Abstimmungsergebnis: ") && s.ChatMessage_Text.EndsWith("Die Eingeweihten gewinnen."));

        // The winner is the player after the imposter. When the winner leaves, the imposter
        // receives a technical issue, and a fresh login shows the winner's point was kept.
        int winner = (imposter + 1) % 3;
        clients[winner].Send(new ChatUpSpark { ActiveState = ActiveStateHelper.Disconnect });
        clients[imposter].WaitFor(s => s.ServerAction == ServerActionHelper.TechnicalIssue);
        using TestClient again = new TestClient();
        Assert.Equal(1, again.Login(Names[winner], Passwords[winner]).Score);
    }

    [Fact]
    public void NewMatch_SetsEveryScoreToZero_InTheFilesAndInMemory()
    {
        using ServerProcess server = new ServerProcess();
        // Score files are seeded with 5 before Start. This includes user 10027, who never logs in,
        // so the match start must zero files of absent users too.
        server.WriteScoreFile(10001, 5);
        server.WriteScoreFile(10027, 5);
        server.Start("Server is listening.");
        TestClient[] clients = JoinThree();
        clients[0].Send(new ChatUpSpark { ClientAction = ClientChatThreadActionHelper.MatchStart });
        foreach (TestClient client in clients)
            client.WaitFor(s => s.ServerAction == ServerActionHelper.MatchStart && s.MatchStart_Score == 0);
        Assert.Equal((0, 0), (server.ScoreFile(10001), server.ScoreFile(10027)));

        clients[0].Send(new ChatUpSpark { ActiveState = ActiveStateHelper.Disconnect });
        Assert.True(clients[0].ChatEnds());
        using TestClient again = new TestClient();
        // After logging in again, AAA's score is 0, so the in-memory score was reset as well as
        // the file.
        Assert.Equal(0, again.Login("AAA", "1111").Score);
    }

    [Fact]
    public void TechnicalIssue_ResetsTheGame_WhenAPlayerLeaves()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.");
        TestClient[] clients = JoinThree();
        StartGame(clients);
        // While a game runs, a new login is refused with GameAlreadyStarted.
        using (TestClient late = new TestClient())
            Assert.Equal(LoginStateHelper.GameAlreadyStarted, late.Login("DDD", "4444").LoginState);

        // When one of the three leaves, the other two get TechnicalIssue with code
        // UserCountChange. The game is then reset, so DDD can log in afterwards.
        clients[2].Send(new ChatUpSpark { ActiveState = ActiveStateHelper.Disconnect });
        foreach (TestClient client in clients.Take(2))
            client.WaitFor(s => s.ServerAction == ServerActionHelper.TechnicalIssue && s.TechnicalIssue_Code == TechnicalIssues.UserCountChange);
        using TestClient afterReset = new TestClient();
        Assert.Equal(LoginStateHelper.PasswordCorrect, afterReset.Login("DDD", "4444").LoginState);
    }
}
