/*
 * Checks the UI connection itself: what ready does with a stored settings blob, how settings calls
 * reach both the model and settings.json, and which calls a second connection may make. It also
 * checks the saveLogs and quit calls. Each test starts a fresh TestClient with its own data
 * folder.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class UiConnectionTests
{
    [Fact]
    public void ReadyGivesTheStateAndLoadsTheStoredSettingsBlob()
    {
        using var client = new TestClient();
        // The blob is base64 of UTF-8 JSON holding one CA certificate entry keyed by
        // controller.example.
        var blob = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"caCertificates\":{\"controller.example\":\"CA\"}}"));
        using var ui = client.ConnectReady(storedSettingsBlob: blob);

        // Any model will do, since the first one after ready is the state being checked.
        var model = ui.WaitForModel(_ => true);
        Assert.Equal("idle", (string?)model["connectionStatus"]);
        Assert.Empty(model["profiles"]!.AsArray());
        // Ready wrote the blob's content into storage.json.
        Assert.Contains("controller.example", File.ReadAllText(Path.Combine(client.DataFolder, "storage.json")));
    }

    [Fact]
    public void SettingsCallsChangeTheSettingsFileAndTheNextModel()
    {
        using var client = new TestClient();
        using var ui = client.ConnectReady();

        ui.Result("setAutoStart", new { autoStart = true });
        ui.Result("setAutoSaml", new { autoSaml = true });
        ui.Result("setKeepCredentials", new { enabled = true });
        ui.Result("setPinCaching", new { pinCaching = true });
        ui.Result("verifyUserApproval");
        ui.Result("setNoIntroMessage");

        // The last two names are the flags set by verifyUserApproval and setNoIntroMessage.
        var names = new[] { "autoStart", "autoSaml", "keepCredentials", "pinCaching", "hasUserApproval", "noIntroMessage" };
        // Every flag has to turn true in the model, and then in settings.json as well.
        ui.WaitForModel(model => names.All(name => (bool)model["settings"]![name]!));
        var file = JsonNode.Parse(File.ReadAllText(Path.Combine(client.DataFolder, "settings.json")))!;
        Assert.All(names, name => Assert.True((bool)file[name]!));
    }

    [Fact]
    public void ASecondConnectionIsRefusedMainOnlyCalls()
    {
        using var client = new TestClient();
        using var main = client.ConnectReady();
        using var second = client.Connect();

        // The second connection is refused setAutoStart with error code -10 but may still set the
        // locale, while main keeps its right to setAutoStart.
        Assert.Equal(-10, (int)second.Call("setAutoStart", new { autoStart = true })["error"]!["code"]!);
        Assert.True((bool)second.Result("setLocale", new { locale = "de-DE" })!);
        Assert.True((bool)main.Result("setAutoStart", new { autoStart = true })!);
    }

    [Fact]
    public void SaveLogsAnswersWithAZipThatHoldsTheLog()
    {
        using var client = new TestClient();
        using var ui = client.ConnectReady();

        var path = (string)ui.Result("saveLogs")!;

        using var zip = ZipFile.OpenRead(path);
        // saveLogs returns the path of a zip archive with a non-empty client.log.
        Assert.Contains(zip.Entries, entry => entry.Name == "client.log" && entry.Length > 0);
        File.Delete(path);
    }

    [Fact]
    public void QuitEndsTheProgram()
    {
        using var client = new TestClient();
        using var ui = client.ConnectReady();

        ui.Call("quit");

        // Quit stops the client within ten seconds.
        Assert.True(client.WaitUntilStopped(TimeSpan.FromSeconds(10)));
    }
}
