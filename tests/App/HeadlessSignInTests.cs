/*
 * Writes a configuration with the controller link, username and password into a fresh data folder
 * and starts the client as Headless. It checks that the client signs in, and renews the token
 * without a UI.
 */
using System.Text.Json;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class HeadlessSignInTests
{
    [Fact]
    public void AHeadlessClientSignsInFromItsStoredConfigurationWithoutAUi()
    {
        using var collective = new TestCollective();

        using var client = StartHeadless(collective);

        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'"));
        // After sign-in, the stored configuration file must no longer contain the plain password.
        Assert.DoesNotContain(TestCollective.Password, File.ReadAllText(Path.Combine(client.DataFolder, "configuration.json")));
    }

    [Fact]
    public void AHeadlessClientAnswersTheRenewalWithTheStoredPassword()
    {
        using var collective = new TestCollective(config => config["claimsTokenSeconds"] = 62);

        using var client = StartHeadless(collective);

        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("token update of 'alice'"));
    }

    private static TestClient StartHeadless(TestCollective collective)
    {
        var dataFolder = Directory.CreateTempSubdirectory("client-test-").FullName;
        // The configuration has to exist before the client starts, because the client reads it
        // from its data folder.
        File.WriteAllText(Path.Combine(dataFolder, "configuration.json"),
            JsonSerializer.Serialize(new { controllerUrl = collective.Link, username = TestCollective.Username, password = TestCollective.Password }));
        // The second argument selects the Headless client type.
        return new TestClient(dataFolder, "{\"clientType\": \"Headless\"}");
    }
}
