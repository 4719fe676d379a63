/*
 * Checks that VpnDriverLogic.CreateDeployment turns each entitlement token into a site. Each site
 * carries the token's allocated address, the routes and SPA key of its site, and its gateways. DNS
 * servers and search domains come from the authentication data.
 */
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;

namespace Shared.Client.Tests.Logic;

public class VpnDeploymentTests
{
    [Fact]
    public void TheDeploymentHasASiteForEachEntitlementTokenWithItsGatewaysAndTheDnsOfTheAuthentication()
    {
        var site = new SiteInfo
        {
            Name = "Lab", Routes = ["10.10.0.0/16"], SpaKey = "key", SpaKeyName = "lab-spa",
            Gateways = [new GatewayInfo { Name = "gw-1", Host = "127.0.0.1:44301", VpnProtocol = VpnProtocol.Dtls, Weight = 2 }, new GatewayInfo { Name = "gw-2", Host = "gw2.example" }]
        };
        var token = new EntitlementToken("raw", new EntitlementTokenInfo { AllocatedIpv4 = "10.200.0.2" }, site, new SiteEntitlements());
        // Of these arguments, the test only checks the DNS server list and the search domain list.
        var authentication = new AuthenticationData(null, null, null, null, ["10.0.0.53"], ["lab.example"], false, false, null, 0, false);

        var deployment = VpnDriverLogic.CreateDeployment(new AuthorizationData { Tokens = [token] }, authentication, new CertificateProvider(null!, new TokenProvider()));

        var deployed = Assert.Single(deployment.Sites);
        Assert.Equal(("Lab", "10.200.0.2", "10.10.0.0/16"), (deployed.Name, deployed.Ip4, deployed.Routes.Single()));
        // The SPA name and key come from SpaKeyName and SpaKey, and the mode comes out as "tcp".
        Assert.Equal(("lab-spa", "key", "tcp"), (deployed.SpaConfigWithMode.Name, deployed.SpaConfigWithMode.Key, deployed.SpaConfigWithMode.Mode));
        Assert.Equal([("gw-1", "127.0.0.1", 44301, "dtls", 2u), ("gw-2", "gw2.example", 443, "tls", 0u)],
            deployed.Gateways.Select(g => (g.Id, g.Hostname, g.Port, g.Protocol, g.Weight)));
        Assert.Equal(["10.0.0.53"], deployment.DnsServers);
        Assert.Equal(["lab.example"], deployment.SearchDomains);
    }
}
