using System.Net;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    /// <summary>
    /// Resolves a host name; a failed lookup throws AggregateException and a slow one IOException.
    /// </summary>
    public static void Resolve(string host, int timeoutSeconds, out IPHostEntry answer)
    {
        var lookup = Dns.GetHostEntryAsync(host);
        if (!lookup.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
        {
            throw new IOException($"DNS lookup of '{host}' timed out.");
        }

        answer = lookup.Result;
    }
}
