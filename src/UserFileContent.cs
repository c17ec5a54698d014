/*
 * Per-user stored data; only a score is kept.
 */
namespace Server;

public class UserFileContent
{
    public int Score;
}
