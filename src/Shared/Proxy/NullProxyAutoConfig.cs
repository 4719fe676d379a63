namespace Shared.Proxy;

/// <summary>
/// No system proxy settings: reads an empty configuration and ignores writes.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig() => new();

    public void SetOsProxyConfig(OsProxyConfig config)
    {
    }
}
