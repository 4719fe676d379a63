/*
 * What an entitlement token's payload says about a site. Gateways starts as an empty list, while
 * Routes, ExcludedRoutes and the SPA key fields have no default.
 */
namespace Shared.Client.Tokens;

public class SiteInfo
{
    public string Id { get; init; }
    public string Name { get; init; }
    public string ShortName { get; init; }
    public string Description { get; init; }
    public int ApiVersion { get; init; }
    public List<GatewayInfo> Gateways { get; init; } = [];
    public List<string> Routes { get; init; }
    public List<string> ExcludedRoutes { get; init; }
    public bool EntitlementBasedRouting { get; init; }
    public string SpaKey { get; init; }
    public string SpaKeyName { get; init; }
}
