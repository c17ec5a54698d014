/*
 * A single process-wide flag, IsDeveloperMode, readable and settable from anywhere.
 */
namespace Base;

public class AppState
{
    public static bool IsDeveloperMode;
}
