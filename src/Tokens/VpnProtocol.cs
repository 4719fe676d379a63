namespace Shared.Client.Tokens;

/// <summary>
/// The tunnel protocol of a gateway; the lower-case names are the wire names.
/// </summary>
public enum VpnProtocol
{
    Tls,
    Dtls
}
