namespace Shared.Client.Tokens;

/// <summary>
/// A gateway of a site; Host is "address" or "address:port".
/// </summary>
public class GatewayInfo
{
    public string Name { get; init; }
    public string Host { get; init; }
    public VpnProtocol VpnProtocol { get; init; }
    public int Weight { get; init; }
}
