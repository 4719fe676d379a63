namespace Shared.Proxy;

/// <summary>
/// Reads and writes the proxy settings of the system.
/// </summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();

    void SetOsProxyConfig(OsProxyConfig config);
}
