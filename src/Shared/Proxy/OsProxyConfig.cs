using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// The proxy settings of the system: an auto-config URL, an HTTP proxy and the hosts that bypass
/// it (ProxyOverride, separated by ';').
/// </summary>
public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; } = "";
    public bool IsAutoConfigUrlEnabled { get; set; }
    public ProxyServerSetting HttpProxy { get; set; } = new();
    public string ProxyOverride { get; set; } = "";

    public int TotalProxies => HttpProxy.IsEnabled ? 1 : 0;

    /// <summary>
    /// The script behind the enabled auto-config URL, else one that sends everything to the HTTP
    /// proxy or direct.
    /// </summary>
    public string GetProxyAutoConfigScript()
    {
        if (IsAutoConfigUrlEnabled && !string.IsNullOrEmpty(AutoConfigUrl))
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                return client.GetStringAsync(AutoConfigUrl).Result;
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to download proxy auto config '{AutoConfigUrl}': {e.Message}");
            }
        }

        var target = HttpProxy.IsEnabled ? $"PROXY {HttpProxy.Server}:{HttpProxy.Port}" : "DIRECT";
        return $"function FindProxyForURL(url, host) {{ return \"{target}\"; }}";
    }
}
