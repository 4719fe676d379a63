namespace Shared.Vpn;

/// <summary>
/// The outcome of opening a tunnel.
/// </summary>
public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode;
    public string Message;

    public readonly string ToLogString() => string.IsNullOrEmpty(Message) ? $"{VpnErrorCode}" : $"{VpnErrorCode} ({Message})";
}
