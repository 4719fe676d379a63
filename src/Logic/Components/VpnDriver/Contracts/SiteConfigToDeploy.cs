using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

public static class SiteConfigToDeploy
{
    /// <summary>
    /// The status a VPN device reports for a site, keyed by the site's name.
    /// </summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost,
        string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
    {
        return new Dictionary<string, SiteStatus>
        {
            [site] = new()
            {
                Status = status.ToString().ToLowerInvariant(),
                GatewayId = string.IsNullOrEmpty(gatewayId) ? null : gatewayId,
                Host = gatewayHost,
                Ip = gatewayIp,
                VpnErrorCode = vpnErrorCode
            }
        };
    }
}
