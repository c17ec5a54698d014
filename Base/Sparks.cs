using System.Collections.Generic;
using System.Linq;

namespace Base;

/// <summary>
/// The server's first message on a new connection.
/// </summary>
public class IntentDownSpark
{
}

public class LoginUpSpark
{
    public byte Intent;
    public int ClientVersion;
    public string UserName;
    public string HashedPassword;
}

public class LoginDownSpark
{
    public byte LoginState;
    public long UserId;
    public int Score;
}

public class SpeedUpSpark
{
    public int Number;
    public int SparkSize;
    public byte IsFinal;
    /// <summary>
    /// The time the client took for the check, in ticks of 100 ns.
    /// </summary>
    public long DeltaTicks;
    public byte CheckPassed;
}

public class SpeedDownSpark
{
    public int Number;
    public int SparkSize;
}

public class ChatUpSpark
{
    public byte ActiveState;
    public bool ContainsChatMessage;
    public string ChatMessage_Text;
    public byte ClientAction;
    public string ClientWord_KeyWord;
    public string ClientCharge_UserName;
}

public class ChatDownSpark
{
    public const int GameMaxUserCount = 6;
    public int ActiveUserCount;
    public string[] ActiveUserNames = new string[GameMaxUserCount];
    public string ChatMessage_Owner;
    public string ChatMessage_Text;
    public string ChatMessage_Timestamp;
    public byte ServerAction;
    public int GameStart_PlayerCount;
    public int GameStart_MovingPlayerIndex;
    public int GameStart_Progress;
    public byte GameStart_IsThisClientTheImposter;
    public string GameStart_SearchWord;
    public int GameWord_NewProgress;
    public int GameWord_RelatedPlayerIndex;
    public string GameWord_Keyword;
    public int GameCharge_NewProgress;
    public int GameCharge_ChargedPlayerIndex;
    public int GameSummary_NewProgress;
    public byte GameSummary_EndResult;
    public int GameSummary_Payoff;
    public int GameSummary_Score;
    public int MatchStart_Score;
    public int TechnicalIssue_Code;

    /// <summary>
    /// Puts the names into the fixed slots of the game's maximum player count; unused slots are empty.
    /// </summary>
    public void FillGameMaxUserNames(IEnumerable<string> names)
    {
        ActiveUserNames = names.Concat(Enumerable.Repeat("", GameMaxUserCount)).Take(GameMaxUserCount).ToArray();
    }
}
