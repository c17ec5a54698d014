/*
 * End-to-end chat tests. Each test starts a real server process, logs test clients in and checks
 * the ChatDownSparks each client receives. The second test also checks that a disconnect frees the
 * user for a new login.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Base;
using Xunit;

namespace Server.Tests;

public class ChatTests
{
    [Fact]
    public void Chat_SendsTheActiveUsersAndEachMessageToEveryone()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.");
        using TestClient aaa = TestClient.JoinChat("AAA", "1111");
        using TestClient bbb = TestClient.JoinChat("BBB", "2222");
        // Only the first two of the six name slots are compared, and they are sorted first, so the
        // test does not depend on the order in which the server lists users.
        foreach (TestClient client in new[] { aaa, bbb })
            client.WaitFor(s => s.ActiveUserCount == 2 && s.ActiveUserNames.Take(2).Order().SequenceEqual(new[] { "AAA", "BBB" }));

        aaa.Send(new ChatUpSpark { ContainsChatMessage = true, ChatMessage_Text = "Hallo" });
        foreach (TestClient client in new[] { aaa, bbb })
        {
            ChatDownSpark message = client.WaitFor(s => s.ChatMessage_Text == "Hallo");
            Assert.Equal("AAA", message.ChatMessage_Owner);
            // The timestamp holds hours and minutes only, e.g. 14:05.
            Assert.Matches(new Regex(@"^\d\d:\d\d$"), message.ChatMessage_Timestamp);
        }
    }

    [Fact]
    public void Disconnect_EndsTheConnection_AndTheUserCanLogInAgain()
    {
        using ServerProcess server = new ServerProcess().Start("Server is listening.");
        using TestClient aaa = TestClient.JoinChat("AAA", "1111");
        using TestClient bbb = TestClient.JoinChat("BBB", "2222");
        bbb.WaitFor(s => s.ActiveUserCount == 2);

        aaa.Send(new ChatUpSpark { ActiveState = ActiveStateHelper.Disconnect });
        ChatDownSpark afterLeave = bbb.WaitFor(s => s.ActiveUserCount == 1);
        Assert.Equal("BBB", afterLeave.ActiveUserNames[0]);
        Assert.True(aaa.ChatEnds());

        using TestClient again = new TestClient();
        // This login succeeds instead of answering AlreadyActive, which shows that the disconnect
        // removed AAA from the active users.
        Assert.Equal(LoginStateHelper.PasswordCorrect, again.Login("AAA", "1111").LoginState);
    }
}
