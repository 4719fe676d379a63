/*
 * A proxy host and port, used only when IsEnabled is true.
 */
namespace Shared.Proxy;

public class ProxyServerSetting
{
    public bool IsEnabled { get; set; }
    public string Server { get; set; } = "";
    public int Port { get; set; }
}
