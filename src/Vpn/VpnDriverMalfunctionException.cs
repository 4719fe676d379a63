namespace Shared.Client.Vpn;

/// <summary>
/// The VPN device failed in a way that ends the session.
/// </summary>
public class VpnDriverMalfunctionException(string message) : Exception(message)
{
}
