using System;

namespace Base;

public class BaseDataBase
{
    /// <summary>
    /// The name of the server's DNS record, from the setting SERVER_DDNS_HOSTNAME; without it, the
    /// name of this machine.
    /// </summary>
    public static string DDNSHostname = Environment.GetEnvironmentVariable("SERVER_DDNS_HOSTNAME") ?? "";
    public const int BasePort = 47410;
}
