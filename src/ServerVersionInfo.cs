/*
 * Holds the server version number that Main logs at startup.
 */
namespace Server
{
    public class ServerVersionInfo
    {
        public static int Version = 109;
    }
}
