/*
 * Checks the two second factors the test controller can demand of alice at sign-in: a TOTP code
 * and a FIDO2 authenticator. Both tests start with loginCredentials, wait for a loginMfa action,
 * complete the factor and then wait for a model with alice signed in and no loginMfa action left.
 */
using Collective;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class SecondFactorTests
{
    [Fact]
    public void ASignInThatNeedsAnOtpShowsTheSecretRefusesAWrongCodeAndSignsInWithTheComputedOne()
    {
        // Alice's account is set to need a TOTP code after the password.
        using var collective = new TestCollective(config => TestCollective.Alice(config)["mfa"] = "Totp");
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.Result("loginCredentials", new { username = TestCollective.Username, password = TestCollective.Password });
        // The secret arrives base32 encoded in the details of the loginMfa action.
        var secret = (string)ui.WaitForModel(model => model.HasAction("loginMfa")).Actions().First(action => (string?)action!["type"] == "loginMfa")!["details"]!["secret"]!;

        ui.Result("loginMfaCode", new { pin = "000000" });
        // The wrong code leaves the loginMfa action in place with an error.
        ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["type"] == "loginMfa" && action["error"] != null));
        // The right code is computed from the decoded secret at the current UTC time.
        ui.Result("loginMfaCode", new { pin = Totp.Code(Totp.FromBase32(secret), DateTime.UtcNow) });

        ui.WaitForModel(model => model.Username() == TestCollective.Username && !model.HasAction("loginMfa"));
        // The gateway also logs alice's login, so the sign-in reached the gateway.
        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'"));
    }

    [Fact]
    public void ASignInThatNeedsFido2SignsInOnceTheAuthenticatorIsTouched()
    {
        using var collective = new TestCollective(config => TestCollective.Alice(config)["mfa"] = "Fido2");
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.Result("loginCredentials", new { username = TestCollective.Username, password = TestCollective.Password });
        // This time the loginMfa action flags fido2 in its details instead of asking for a code.
        ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["type"] == "loginMfa" && (bool?)action["details"]!["fido2"] == true));

        ui.Result("loginMfaFido2");
        // Approve on the controller plays the part of the user touching the authenticator once the
        // client has started the FIDO2 step.
        collective.Approve(TestCollective.Username);

        ui.WaitForModel(model => model.Username() == TestCollective.Username && !model.HasAction("loginMfa"));
    }
}
