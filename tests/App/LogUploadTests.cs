/*
 * Signs in, has the controller send alice a send-logs notification, and checks that the client
 * answers and uploads a zip that holds client.log.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class LogUploadTests
{
    [Fact]
    public void AGatewaysRequestForTheLogsUploadsTheirZipToTheController()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();
        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'"));

        // The payload's id, test-logs, also names the uploaded file, logs-test-logs.zip.
        collective.Server.Notify(TestCollective.Username, "send-logs", _ => new JsonObject { ["id"] = "test-logs", ["hostname"] = "test-host" }, true);

        // Waits for alice's answer ending in ": null".
        collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("'alice' answered") && e.EndsWith(": null"));
        using var zip = ZipFile.OpenRead(Path.Combine(collective.Folder, "logs-test-logs.zip"));
        Assert.Contains(zip.Entries, entry => entry.Name == "client.log");
    }
}
