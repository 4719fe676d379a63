using System.Text.Json;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class HeadlessSignInTests
{
    [Fact]
    public void AHeadlessClientSignsInFromItsStoredConfigurationWithoutAUi()
    {
        using var collective = new TestCollective();
        var dataFolder = Directory.CreateTempSubdirectory("client-test-").FullName;
        File.WriteAllText(Path.Combine(dataFolder, "configuration.json"),
            JsonSerializer.Serialize(new { controllerUrl = collective.Link, username = TestCollective.Username, password = TestCollective.Password }));

        using var client = new TestClient(dataFolder, "{\"clientType\": \"Headless\"}");

        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'"));
        Assert.DoesNotContain(TestCollective.Password, File.ReadAllText(Path.Combine(dataFolder, "configuration.json")));
    }
}
