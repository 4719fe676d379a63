using System.Text.Json.Nodes;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class RenewalTests
{
    private static string ClaimsTokenId(string gatewayEvent) => gatewayEvent.Split("with claims token ")[1].Split(' ')[0];

    [Fact]
    public void AnExpiringClaimsTokenIsRenewedWithThePasswordAfterAWrongOne()
    {
        using var collective = new TestCollective(config => config["claimsTokenSeconds"] = 62);
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();
        var login = collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'"));

        ui.WaitForModel(model => model.HasAction("renewCredentials"));
        ui.Result("respondRenewCredentials", new { id = "renew-credentials", password = "wrong" });
        ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["type"] == "renewCredentials" && action["error"] != null));
        ui.Result("respondRenewCredentials", new { id = "renew-credentials", password = TestCollective.Password });

        var update = collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("token update of 'alice'"));
        Assert.NotEqual(ClaimsTokenId(login), ClaimsTokenId(update));
    }

    [Fact]
    public void ARevokedTokenIsShownAndSignsOutWithItsReasonWhenItsTimeIsUp()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();
        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'"));

        collective.Server.Notify(TestCollective.Username, "token-revocation", id => new JsonObject { ["id"] = id, ["reason"] = "policy changed", ["timeLeft"] = 2 });

        ui.WaitForModel(model => model.Actions().Any(action => ((string?)action!["message"])?.Contains("policy changed") == true));
        var signedOut = ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["logoutError"] == "policy changed"));
        Assert.Null(signedOut.Username());
    }
}
