/*
 * Builds a new HttpClient with the given timeout and a user agent carrying the assembly version.
 */
using System.Net.Http;

namespace GarlaRia.Services;

public static class Http
{
    public static HttpClient Create(TimeSpan timeout)
    {
        var client = new HttpClient { Timeout = timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"GarlaRia/{AppInfo.Version}");
        return client;
    }
}
