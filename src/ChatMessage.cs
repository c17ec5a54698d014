/*
 * Plain data holder for one chat line: its timestamp, owner and text.
 */
namespace Server;

public class ChatMessage
{
    public string Timestamp;
    public string Owner;
    public string Text;
}
