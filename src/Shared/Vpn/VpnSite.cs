/*
 * A settable record of one VPN site: name, Ip4 and Ip6, gateways, routes to include and exclude,
 * and SPA settings. The list properties start empty; the rest start null or false.
 */
using Shared.Client.Spa;

namespace Shared.Vpn;

public class VpnSite
{
    public string Name { get; set; }
    public string Ip4 { get; set; }
    public string Ip6 { get; set; }
    public List<VpnGateway> Gateways { get; set; } = [];
    public List<string> Routes { get; set; } = [];
    public List<string> ExcludedRoutes { get; set; } = [];
    public bool EntitlementBasedRouting { get; set; }
    public SpaConfigWithMode SpaConfigWithMode { get; set; }
}
