/*
 * Checks how the client keeps a signed-in session going: renewing an expiring claims token with
 * the password, asking again for the second factor when that is needed, and signing out when the
 * controller revokes the token. The controller configuration shortens lifetimes so the renewal
 * prompts appear while a test runs. The gateway's event log proves a new claims token was issued,
 * by comparing the token named at login with the one named at the token update.
 */
using System.Text.Json.Nodes;
using Collective;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class RenewalTests
{
    /// <summary>
    /// Takes the word right after "with claims token " in a gateway event, so an event containing
    /// "with claims token t1 for x" gives t1; it throws when the phrase is missing.
    /// </summary>
    private static string ClaimsTokenId(string gatewayEvent) => gatewayEvent.Split("with claims token ")[1].Split(' ')[0];

    [Fact]
    public void AnExpiringClaimsTokenIsRenewedWithThePasswordAfterAWrongOne()
    {
        // A 62-second claims token expires while the test runs, which makes the client ask for
        // renewal.
        using var collective = new TestCollective(config => config["claimsTokenSeconds"] = 62);
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();
        // The login event holds the first claims token, kept for the comparison at the end.
        var login = collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'"));

        ui.WaitForModel(model => model.HasAction("renewCredentials"));
        // A wrong password leaves the renewCredentials action pending with an error attached
        // instead of ending it.
        ui.Result("respondRenewCredentials", new { id = "renew-credentials", password = "wrong" });
        ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["type"] == "renewCredentials" && action["error"] != null));
        // The id renew-credentials is fixed, so the retry answers the same pending action.
        ui.Result("respondRenewCredentials", new { id = "renew-credentials", password = TestCollective.Password });

        var update = collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("token update of 'alice'"));
        // A token update naming a different claims token shows that the renewal produced a new
        // token.
        Assert.NotEqual(ClaimsTokenId(login), ClaimsTokenId(update));
    }

    [Fact]
    public void ARenewalAfterTheOnBoardingRanOutAsksForTheSecondFactorAndRenewsWithTheRightCode()
    {
        using var collective = new TestCollective(config =>
        {
            (config["claimsTokenSeconds"], config["onBoardingSeconds"]) = (62, 1);
            TestCollective.Alice(config)["mfa"] = "Totp";
        });
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.Result("loginCredentials", new { username = TestCollective.Username, password = TestCollective.Password });
        // The TOTP secret from the first loginMfa action is decoded from base32 so the test can
        // compute codes the way an authenticator does.
        var secret = Totp.FromBase32((string)ui.WaitForModel(model => model.HasAction("loginMfa")).Actions()[0]!["details"]!["secret"]!);
        ui.Result("loginMfaCode", new { pin = Totp.Code(secret, DateTime.UtcNow) });
        var login = collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'"));

        ui.WaitForModel(model => model.HasAction("renewCredentials"));
        ui.Result("respondRenewCredentials", new { id = "renew-credentials", password = TestCollective.Password });
        // After the password the renewal asks for a code through its own action, renewal-mfa.
        ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["id"] == "renewal-mfa"));
        // A code of all zeros is expected to be refused, leaving an error on renewal-mfa.
        ui.Result("respondMfaCode", new { id = "renewal-mfa", pin = "000000" });
        ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["id"] == "renewal-mfa" && action["error"] != null));
        ui.Result("respondMfaCode", new { id = "renewal-mfa", pin = Totp.Code(secret, DateTime.UtcNow) });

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

        // The controller tells alice's client that its token is revoked for "policy changed", with
        // a timeLeft of 2.
        collective.Server.Notify(TestCollective.Username, "token-revocation", id => new JsonObject { ["id"] = id, ["reason"] = "policy changed", ["timeLeft"] = 2 });

        // The reason is first shown as a message while the remaining time runs.
        ui.WaitForModel(model => model.Actions().Any(action => ((string?)action!["message"])?.Contains("policy changed") == true));
        // The sign-out then carries the same reason as logoutError, and the model has no user
        // left.
        var signedOut = ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["logoutError"] == "policy changed"));
        Assert.Null(signedOut.Username());
    }
}
