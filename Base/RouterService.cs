using System;
using System.Net.Http;

namespace Base;

public class RouterService
{
    /// <summary>
    /// The web service that answers with the address a request comes from; the setting
    /// PUBLIC_IP_SERVICE_URL points it elsewhere.
    /// </summary>
    private static readonly string PublicIPServiceUrl = Environment.GetEnvironmentVariable("PUBLIC_IP_SERVICE_URL") ?? "https://api.ipify.org";

    /// <summary>
    /// Returns the address this machine is seen from, as the public-IP service tells it.
    /// </summary>
    public static string GetRouterPublicIP()
    {
        using HttpClient httpClient = new HttpClient();
        return httpClient.GetStringAsync(PublicIPServiceUrl).Result.Trim();
    }
}
