using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The state of a site's tunnel: "down", "connected" (tunnel open), "up" (control channel ready)
/// or "disconnected", with the gateway it goes to.
/// </summary>
public class SiteStatus
{
    public string Status { get; set; } = "down";
    public string GatewayId { get; set; }
    public string Host { get; set; }
    public string Ip { get; set; }
    public VpnErrorCode VpnErrorCode { get; set; }
}
