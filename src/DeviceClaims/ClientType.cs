namespace Shared.Client.DeviceClaims;

/// <summary>
/// The kind of client; its lower-case name is sent as the clientType device claim.
/// </summary>
public enum ClientType
{
    Desktop,
    Service,
    Uninstall,
    User,
    WebWorker,
    Web,
    Connector,
    Sso,
    Headless
}
