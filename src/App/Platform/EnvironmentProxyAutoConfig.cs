using Shared.Proxy;

namespace Shared.Client.App.Platform;

/// <summary>
/// The proxy settings of a Linux process: http_proxy, no_proxy and auto_proxy in the environment.
/// Writing them sets this process's environment, which the programs it starts inherit.
/// </summary>
public class EnvironmentProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig()
    {
        var config = new OsProxyConfig
        {
            AutoConfigUrl = Environment.GetEnvironmentVariable("auto_proxy") ?? "",
            ProxyOverride = (Environment.GetEnvironmentVariable("no_proxy") ?? "").Replace(',', ';')
        };
        config.IsAutoConfigUrlEnabled = config.AutoConfigUrl != "";
        if (Uri.TryCreate(Environment.GetEnvironmentVariable("http_proxy"), UriKind.Absolute, out var proxy))
        {
            config.HttpProxy = new ProxyServerSetting { IsEnabled = true, Server = proxy.Host, Port = proxy.Port };
        }

        return config;
    }

    public void SetOsProxyConfig(OsProxyConfig config)
    {
        Environment.SetEnvironmentVariable("auto_proxy", config.IsAutoConfigUrlEnabled ? config.AutoConfigUrl : null);
        if (config.HttpProxy.IsEnabled)
        {
            Environment.SetEnvironmentVariable("http_proxy", $"http://{config.HttpProxy.Server}:{config.HttpProxy.Port}");
        }
    }
}
