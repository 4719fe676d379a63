/*
 * Builds collectives in which one site's gateway requires an extra answer after sign-in. The tests
 * then answer the client's prompts wrongly and then correctly, and wait for the gateway to grant
 * the site's entitlement. The kinds of answer are a TOTP code, a RADIUS code, a FIDO2 PIN with
 * approval, and a group where any one answer suffices.
 */
using System.Text.Json.Nodes;
using Collective;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class GatewayPromptTests
{
    /// <summary>
    /// The OTP comes from "otp", an identity provider of the type; alice may have one setting more.
    /// </summary>
    private static TestCollective CollectiveRequiring(string site, string requires, string otpType = "Totp", (string Key, string Value)? aliceSetting = null) =>
        new(config =>
        {
            // Only the site named by site gets the requirement. The other site has none.
            config["sites"] = new[]
            {
                TestCollective.Site("Lab", "10.200.0.2", "gateway-1", requires: site == "Lab" ? requires : null),
                TestCollective.Site("Office", "10.201.0.2", "gateway-2", requires: site == "Office" ? requires : null)
            };
            config["identityProviders"] = new[] { new { name = "local", type = "Credentials" }, new { name = "otp", type = otpType } };
            // The nullable tuple matches only when a setting was given, and it is deconstructed
            // into key and value.
            if (aliceSetting is var (key, value))
            {
                TestCollective.Alice(config)[key] = value;
            }
        });

    private static UiConnection SignedIn(TestClient client, TestCollective collective)
    {
        var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();
        return ui;
    }

    /// <summary>
    /// First throws if the model has no action of the type.
    /// </summary>
    private static JsonNode Action(JsonObject model, string type) => model.Actions().First(action => (string?)action!["type"] == type)!;

    [Fact]
    public void AWrongCodeShowsItsErrorAndTheComputedOneMakesTheGatewayGrantTheEntitlement()
    {
        using var collective = CollectiveRequiring("Lab", "otp");
        using var client = new TestClient();
        using var ui = SignedIn(client, collective);
        var otp = Action(ui.WaitForModel(model => model.HasAction("mfaCode")), "mfaCode");
        var id = (string)otp["id"]!;

        ui.Result("respondMfaCode", new { id, pin = "000000" });
        ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["id"] == id && action["error"] != null));
        // The right code is computed from the secret in the action's details at the current UTC
        // time.
        ui.Result("respondMfaCode", new { id, pin = Totp.Code(Totp.FromBase32((string)otp["details"]!["secret"]!), DateTime.UtcNow) });

        // Accepting the code removes the mfaCode action.
        ui.WaitForModel(model => !model.HasAction("mfaCode"));
        collective.WaitForGatewayEvent("gateway-1", e => e == "grants 'Lab wiki' to 'alice'");
    }

    [Fact]
    public void AWrongRadiusCodeBringsANewChallengeAndTheUsersCodeMakesTheGatewayGrantTheEntitlement()
    {
        // alice's radiusCode 424242 is the code the RADIUS provider accepts.
        using var collective = CollectiveRequiring("Lab", "otp", "Radius", ("radiusCode", "424242"));
        using var client = new TestClient();
        using var ui = SignedIn(client, collective);
        var otp = Action(ui.WaitForModel(model => model.HasAction("mfaCode")), "mfaCode");
        var id = (string)otp["id"]!;
        Assert.Equal("Enter the code sent to alice.", (string?)otp["message"]);

        ui.Result("respondMfaCode", new { id, pin = "000000" });
        // A wrong RADIUS code is reported as extraError in the details, not in the action's error.
        ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["id"] == id && action["details"]!["extraError"] != null));
        ui.Result("respondMfaCode", new { id, pin = "424242" });

        collective.WaitForGatewayEvent("gateway-1", e => e == "grants 'Lab wiki' to 'alice'");
    }

    [Fact]
    public void AFido2AnswerWithAWrongPinIsRefusedAndWithTheRightOneAndTheTouchGrantsTheEntitlement()
    {
        using var collective = CollectiveRequiring("Lab", "otp", "Fido2", ("fido2Pin", "1357"));
        using var client = new TestClient();
        using var ui = SignedIn(client, collective);
        var id = (string)Action(ui.WaitForModel(model => model.HasAction("mfaFido2")), "mfaFido2")["id"]!;

        ui.Result("respondMfaFido2Pin", new { id, pin = "0000" });
        ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["id"] == id && action["error"] != null));
        ui.Result("respondMfaFido2Pin", new { id, pin = "1357" });
        // After the right PIN, the collective approves alice, which stands for the touch.
        collective.Approve(TestCollective.Username);

        collective.WaitForGatewayEvent("gateway-1", e => e == "grants 'Lab wiki' to 'alice'");
    }

    [Fact]
    public void AnsweringOneActionOfAOneOfGroupRemovesTheOthers()
    {
        // Office on gateway-2 requires oneOf, so a code and a password are both offered.
        using var collective = CollectiveRequiring("Office", "oneOf");
        using var client = new TestClient();
        using var ui = SignedIn(client, collective);
        var model = ui.WaitForModel(model => model.HasAction("mfaCode") && model.HasAction("enterPasswordCredentials"));

        ui.Result("respondEnterPassword", new { id = (string?)Action(model, "enterPasswordCredentials")["id"], password = TestCollective.Password });

        // Answering the password removes every action, the code prompt included.
        ui.WaitForModel(model => model.Actions().Count == 0);
        collective.WaitForGatewayEvent("gateway-2", e => e == "grants 'Office wiki' to 'alice'");
    }
}
