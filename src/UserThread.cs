/*
 * Base type for the thread, user id and stream context that the speed and chat threads share.
 */
using System.Threading;
using Base;

namespace Server;

public class UserThread
{
    public Thread Thread;
    public long UserId;
    public StreamContext StreamContext;
}
