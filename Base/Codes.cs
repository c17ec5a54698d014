/*
 * Byte and int codes that server and client put into sparks: the login intent, the login answers,
 * the server and client chat actions, the active state and the technical issue codes.
 */
namespace Base;

public class IntentHelper
{
    public const byte Login = 1;
}

public class LoginStateHelper
{
    public const byte PasswordCorrect = 1;
    public const byte PasswordIncorrect = 2;
    public const byte AlreadyActive = 3;
    public const byte ClientVersionOutDated = 4;
    public const byte GameAlreadyStarted = 5;
}

/// <summary>
/// These travel in ChatDownSpark.ServerAction, and Idle is 0, so a spark whose action byte was
/// never set reads as Idle.
/// </summary>
public class ServerActionHelper
{
    public const byte Idle = 0;
    public const byte GameStart = 1;
    public const byte GameWord = 2;
    public const byte GameCharge = 3;
    public const byte GameSummary = 4;
    public const byte MatchStart = 5;
    public const byte TechnicalIssue = 6;
}

public class ClientChatThreadActionHelper
{
    public const byte GameStart = 1;
    public const byte MatchStart = 2;
    public const byte GameWord = 3;
    public const byte GameCharge = 4;
}

public class ActiveStateHelper
{
    public const byte Disconnect = 1;
}

public class TechnicalIssues
{
    public const int UserCountChange = 1;
}
