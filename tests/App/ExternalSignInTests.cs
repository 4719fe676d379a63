/*
 * Signs in through an external provider. The test asks the client for the provider's link, then
 * uses the Browser helper to submit the form and open the returned link. It covers a wrong
 * password, a SAML response altered after signing, and an OIDC sign-in that a restarted client
 * renews without the browser.
 */
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class ExternalSignInTests
{
    /// <summary>
    /// Adds the profile of the provider and asks for its sign-in link.
    /// </summary>
    private static string SignInLink(UiConnection ui, TestCollective collective, string provider)
    {
        // Switches the link's identityProvider from local to the named provider.
        ui.Result("setProvidedUrl", new { url = collective.Link.Replace("identityProvider=local", "identityProvider=" + provider) });
        ui.WaitForModel(model => model.HasAction("loginExternal"));
        // The loginSaml result starts the sign-in for OIDC as well.
        ui.Result("loginSaml");
        return (string)ui.WaitForNotification("samlLink", _ => true)["url"]!;
    }

    [Fact]
    public void AWrongPasswordAtTheSamlFormKeepsTheClientWaitingAndTheRightOneSignsIn()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        var link = SignInLink(ui, collective, "saml");

        // A wrong password yields no link back, and the client keeps waiting.
        Assert.Null(Browser.SignIn(link, "wrong"));
        Browser.Open(Browser.SignIn(link, TestCollective.Password)!);

        ui.WaitForModel(model => model.Username() == TestCollective.Username);
        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'"));
    }

    [Fact]
    public void ASamlResponseTheProviderDidNotSignIsRefusedWithTheErrorOnTheForm()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        var back = Browser.SignIn(SignInLink(ui, collective, "saml"), TestCollective.Password)!;

        // Changes the start of the encoded SAML response, so its content no longer matches what
        // the provider signed.
        Browser.Open(back.Replace("SAMLResponse=PH", "SAMLResponse=QH"));

        var model = ui.WaitForModel(model => model.Actions().Any(action => action!["error"] != null));
        Assert.Null(model.Username());
    }

    [Fact]
    public void AnOidcSignInIsRenewedAtTheNextStartWithItsRefreshTokenWithoutTheBrowser()
    {
        using var collective = new TestCollective();
        // Both clients share this data folder, so the second one starts with what the first one
        // stored.
        var dataFolder = Directory.CreateTempSubdirectory("client-test-").FullName;
        // The first client is disposed before the second one starts.
        using (var first = new TestClient(dataFolder))
        {
            using var ui = first.ConnectReady();
            Browser.Open(Browser.SignIn(SignInLink(ui, collective, "oidc"), TestCollective.Password)!);
            ui.WaitForModel(model => model.Username() == TestCollective.Username);
        }

        using var second = new TestClient(dataFolder);
        using var restarted = second.ConnectReady();
        restarted.WaitForModel(model => model.HasAction("loginExternal"));
        restarted.Result("loginSaml");

        restarted.WaitForModel(model => model.Username() == TestCollective.Username);
        // With a zero timeout, this asserts that no samlLink had arrived, so the browser was not
        // needed.
        Assert.Throws<TimeoutException>(() => restarted.WaitForNotification("samlLink", _ => true, TimeSpan.Zero));
    }
}
