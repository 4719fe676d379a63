/*
 * Carries one entitled site for display: names, addresses, gateways, routes and SPA settings are
 * fixed when it is built, and status, gateway id, description and entitlement count are set
 * afterwards.
 */
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// An entitled site as the UI shows it.
/// </summary>
public class Site(string name, string shortName, string allocatedIpv4, string allocatedIpv6, List<Gateway.Types.Gateway> gateways,
    bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
{
    public string Name { get; } = name;
    public string ShortName { get; set; } = shortName;
    /// <summary>
    /// Gets no constructor value and stays null until a caller sets it.
    /// </summary>
    public string Description { get; set; }
    public string AllocatedIpv4 { get; } = allocatedIpv4;
    public string AllocatedIpv6 { get; } = allocatedIpv6;
    public List<Gateway.Types.Gateway> Gateways { get; } = gateways;
    public bool EntitlementBasedRouting { get; } = entitlementBasedRouting;
    public List<string> Routes { get; } = routes;
    public List<string> ExcludedRoutes { get; } = excludedRoutes;
    public SpaConfigWithMode SpaConfigWithMode { get; } = spaConfigWithMode;
    public int EntitlementCount { get; set; }
    /// <summary>
    /// Stays down until SitesLogic.GetSites copies a provider status or marks the site connected.
    /// </summary>
    public string Status { get; set; } = "down";
    public string GatewayId { get; set; }
}
