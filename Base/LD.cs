/*
 * Holds the chat texts as mutable static strings. SwitchLanguageToGerman overwrites each one in
 * place, so every later read anywhere in the process gets the German text.
 */
namespace Base;

/// <summary>
/// The texts the server sends into the chat: English by default, German after
/// SwitchLanguageToGerman.
/// </summary>
public class LD
{
    public static string NewGameStarts = "A new game starts.";
    public static string ANewMatchStarts = "A new match starts.";
    public static string MyKeywordIs = "My keyword is";
    public static string MyChargeIs = "I charge";
    /// <summary>
    /// The tests expect the voting line to be this text, then ": ", and it ends with the result
    /// text, e.g. "Abstimmungsergebnis: ... Die Eingeweihten gewinnen.".
    /// </summary>
    public static string VotingResult = "Voting result";
    public static string TheImposterIs = "The imposter is";
    public static string TheSearchWordWas = "The search word was";
    public static string InsidersWin = "The insiders win.";
    public static string ImposterWins = "The imposter wins.";
    public static string ItsADraw = "It's a draw.";

    /// <summary>
    /// The fields are assigned directly, so the switch is global and affects only texts read after
    /// the call.
    /// </summary>
    public static void SwitchLanguageToGerman()
    {
        NewGameStarts = "Ein neues Spiel beginnt.";
        ANewMatchStarts = "Eine neue Partie beginnt.";
        MyKeywordIs = "Mein Stichwort ist";
        MyChargeIs = "Ich beschuldige";
        VotingResult = "Abstimmungsergebnis";
        TheImposterIs = "Der Hochstapler ist";
        TheSearchWordWas = "Das Suchwort war";
        InsidersWin = "Die Eingeweihten gewinnen.";
        ImposterWins = "Der Hochstapler gewinnt.";
        ItsADraw = "Unentschieden.";
    }
}
