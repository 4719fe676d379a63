/*
 * Builds a Site from an entitlement token's site and token info plus the given SPA configuration.
 */
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            var siteName = entitlementToken.SiteInfo.Name;
            var siteShortName = entitlementToken.SiteInfo.ShortName;
            // Missing route lists become empty lists, so Site receives non-null route and
            // excluded-route collections.
            var siteRoutes = entitlementToken.SiteInfo.Routes ?? new();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new();
            var allocatedIpv4 = entitlementToken.TokenInfo.AllocatedIpv4;
            var allocatedIpv6 = entitlementToken.TokenInfo.AllocatedIpv6;
            // Each gateway's protocol is passed as its lowercased string form, so a value printing
            // as "Abc" becomes "abc". Name, host and weight are copied unchanged.
            var gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo => new Gateway(gatewayInfo.Name, gatewayInfo.Host, gatewayInfo.VpnProtocol.ToString().ToLowerInvariant(), gatewayInfo.Weight)).ToList();
            var site = new Site(siteName, siteShortName, allocatedIpv4, allocatedIpv6, gateways,
                entitlementToken.SiteInfo.EntitlementBasedRouting, siteRoutes, excludedRoutes, spaConfigWithMode);
            return site;
        }
    }
}
