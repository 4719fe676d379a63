/*
 * Checks device claims. A script downloaded from the controller supplies a claim that the gateway
 * needs to grant an entitlement. When the script cannot be saved, the other claims still reach the
 * gateway. Under the Turkish culture, environment variables add claims for a service client, but
 * they cannot replace the os claim.
 */
using System.Globalization;
using Shared.Client.App.Platform;
using Shared.Client.DeviceClaims;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class DeviceClaimsTests
{
    [Fact]
    public void TheOutputOfADeviceScriptReachesTheGatewayWhichGrantsTheEntitlementThatRequiresIt()
    {
        using var collective = new TestCollective(config =>
        {
            // The compliance claim is produced by running compliance.sh. The controller also lists
            // the script in deviceScripts so the client can download it.
            config["onDemandClaims"] = new[] { new { claimName = "compliance", command = "runScript", parameters = new { name = "compliance.sh" } } };
            config["deviceScripts"] = new[] { "compliance.sh" };
            ((Dictionary<string, object>[])config["sites"])[0]["entitlements"] = new[]
            {
                new { name = "Lab wiki", host = "wiki.lab.example", policyNames = new[] { "Engineering" }, requires = "claim", claim = "compliance", value = "ok" }
            };
        });
        // The script prints ok, which is the value the Lab wiki entitlement requires for
        // compliance.
        File.WriteAllText(Path.Combine(collective.Folder, "compliance.sh"), "echo ok\n");
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);

        ui.SignIn();

        // The event must hold both the built-in os claim and the script's result before the grant
        // is awaited.
        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("device claims of 'alice'") && e.Contains("\"os\":") && e.Contains("\"compliance\":\"ok\""));
        collective.WaitForGatewayEvent("gateway-1", e => e == "grants 'Lab wiki' to 'alice'");
    }

    [Fact]
    public void AScriptThatFailsLeavesTheOtherDeviceClaimsToReachTheGateway()
    {
        using var collective = new TestCollective(config =>
        {
            // A second claim, a file check, does not depend on the script, so it can still be
            // reported.
            config["onDemandClaims"] = new object[]
            {
                new { claimName = "compliance", command = "runScript", parameters = new { name = "compliance.sh" } },
                new { claimName = "hosts", command = "fileExists", parameters = new { path = "/etc/hosts" } }
            };
            config["deviceScripts"] = new[] { "compliance.sh" };
        });
        File.WriteAllText(Path.Combine(collective.Folder, "compliance.sh"), "echo ok\n");
        // The downloaded script can't be saved: a file stands where the scripts folder goes.
        var dataFolder = Directory.CreateTempSubdirectory("client-test-").FullName;
        // A plain file named scripts sits where the client would create its scripts folder.
        File.WriteAllText(Path.Combine(dataFolder, "scripts"), "");
        using var client = new TestClient(dataFolder);
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);

        ui.SignIn();

        // os and hosts arrive even though compliance could not be produced.
        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("device claims of 'alice'") && e.Contains("\"os\":") && e.Contains("\"hosts\":true"));
    }

    [Fact]
    public void AServiceClientsEnvironmentClaimsJoinTheSystemClaimsUnderAnyCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // The variables use the EVSATIX_CLAIM_ prefix. IS_INTERNAL is expected to become the claim
        // isInternal.
        Environment.SetEnvironmentVariable("EVSATIX_CLAIM_OS", "custom");
        Environment.SetEnvironmentVariable("EVSATIX_CLAIM_IS_INTERNAL", "yes");
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");

            var claims = new SystemInformationProvider(Directory.CreateTempSubdirectory("client-test-").FullName).GetSystemClaims(ClientType.Service);

            Assert.Equal("yes", claims["isInternal"]);
            // The environment value for os must not override the system's own os claim.
            Assert.NotEqual("custom", claims["os"]);
        }
        finally
        {
            // The culture and both variables are restored even when an assertion fails, because
            // they are global to the process.
            CultureInfo.CurrentCulture = culture;
            Environment.SetEnvironmentVariable("EVSATIX_CLAIM_OS", null);
            Environment.SetEnvironmentVariable("EVSATIX_CLAIM_IS_INTERNAL", null);
        }
    }
}
