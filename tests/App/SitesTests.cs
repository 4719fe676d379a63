/*
 * Checks how sites reached through gateways follow the session. Both sites connect after sign-in,
 * and a stopped gateway marks its site down, which the other gateway reports. Suspend and resume
 * take the sites down and back up, a resume while connected replaces the tunnels, and a refused
 * entitlement token is replaced. Site state comes from the session part of the model through
 * SiteStatus, and gateway event logs confirm what the gateways saw.
 */
using System.Text.Json.Nodes;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class SitesTests
{
    /// <summary>
    /// Returns the status of the named site, or null when the session lists no site of that name.
    /// </summary>
    private static string? SiteStatus(JsonObject model, string site) =>
        (string?)model["session"]!["sites"]!.AsArray().FirstOrDefault(s => (string?)s!["name"] == site)?["status"];

    [Fact]
    public void SignedInSitesConnectThroughTheirGatewaysAndALostGatewayIsReportedAndComesBack()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();

        // Lab is reached through gateway-1 and Office through gateway-2, which the steps below
        // rely on.
        ui.WaitForModel(model => SiteStatus(model, "Lab") == "connected" && SiteStatus(model, "Office") == "connected");
        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice' for site 'Lab'"));

        // The VPN device ignores tunnels that end while it is still deploying, which takes it half a
        // second after the first site is up.
        Thread.Sleep(1000);
        // Stopping gateway-2 brings Office down while Lab stays connected.
        collective.Server.GetGateway("gateway-2").Stop();
        ui.WaitForModel(model => SiteStatus(model, "Office") == "down" && SiteStatus(model, "Lab") == "connected");
        // The client reports Office as unreachable through the gateway that is still up.
        collective.WaitForGatewayEvent("gateway-1", e => e.EndsWith("reports unreachable sites: [\"Office\"]"));

        // The gateway is started again on the port it had, so the client can reach it at the same
        // address.
        collective.Server.GetGateway("gateway-2").Start(collective.Server.GetGateway("gateway-2").Port);
        // The overall status returns to connected along with Office, and Lab must still be
        // connected too.
        var back = ui.WaitForModel(model => (string?)model["connectionStatus"] == "connected" && SiteStatus(model, "Office") == "connected");
        Assert.Equal("connected", SiteStatus(back, "Lab"));
    }

    [Fact]
    public void SuspendTakesTheSitesDownAndResumeBringsThemBack()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();
        ui.WaitForModel(model => SiteStatus(model, "Lab") == "connected");

        ui.Call("suspend");
        // Suspending disconnects Lab in the model, and gateway-1 logs the client's disconnect.
        ui.WaitForModel(model => (bool)model["suspended"]! && SiteStatus(model, "Lab") == "disconnected");
        collective.WaitForGatewayEvent("gateway-1", e => e == "client of 'alice' disconnected");
        ui.Call("resume");

        // Resume brings both sites back to connected.
        ui.WaitForModel(model => !(bool)model["suspended"]! && SiteStatus(model, "Lab") == "connected" && SiteStatus(model, "Office") == "connected");
    }

    [Fact]
    public void AResumeWhileConnectedReconnectsTheSitesAndClosesTheirOldTunnels()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();
        ui.WaitForModel(model => SiteStatus(model, "Lab") == "connected" && SiteStatus(model, "Office") == "connected");
        ui.ForgetReceived();

        // Resume is called while both sites are already connected.
        ui.Call("resume");

        // Each gateway logs the client as disconnected, so the old tunnels were closed, and then
        // the sites connect again.
        collective.WaitForGatewayEvent("gateway-1", e => e == "client of 'alice' disconnected");
        collective.WaitForGatewayEvent("gateway-2", e => e == "client of 'alice' disconnected");
        ui.WaitForModel(model => SiteStatus(model, "Lab") == "connected" && SiteStatus(model, "Office") == "connected");
    }

    [Fact]
    public void AnEntitlementTokenTheGatewayRefusesIsRenewed()
    {
        // Only the Lab site, on gateway-1, set through refuseEntitlementTokens to refuse an
        // entitlement token as expired.
        using var collective = new TestCollective(config => config["sites"] = new[] { TestCollective.Site("Lab", "10.200.0.2", "gateway-1", refuseEntitlementTokens: 1) });
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();

        ui.WaitForModel(model => SiteStatus(model, "Lab") == "connected");
        // The third word of the refusal event and the last word of the later login event each name
        // a token; they must differ, so the client fetched a new one.
        var refused = collective.WaitForGatewayEvent("gateway-1", e => e.Contains("refused (expired)")).Split(' ')[2];
        var accepted = collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'")).Split(' ')[^1];
        Assert.NotEqual(refused, accepted);
    }
}
