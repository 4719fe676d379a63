using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class DeviceClaimsTests
{
    [Fact]
    public void TheOutputOfADeviceScriptReachesTheGatewayWhichGrantsTheEntitlementThatRequiresIt()
    {
        using var collective = new TestCollective(config =>
        {
            config["onDemandClaims"] = new[] { new { claimName = "compliance", command = "runScript", parameters = new { name = "compliance.sh" } } };
            config["deviceScripts"] = new[] { "compliance.sh" };
            ((Dictionary<string, object>[])config["sites"])[0]["entitlements"] = new[]
            {
                new { name = "Lab wiki", host = "wiki.lab.example", policyNames = new[] { "Engineering" }, requires = "claim", claim = "compliance", value = "ok" }
            };
        });
        File.WriteAllText(Path.Combine(collective.Folder, "compliance.sh"), "echo ok\n");
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);

        ui.SignIn();

        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("device claims of 'alice'") && e.Contains("\"os\":") && e.Contains("\"compliance\":\"ok\""));
        collective.WaitForGatewayEvent("gateway-1", e => e == "grants 'Lab wiki' to 'alice'");
    }
}
