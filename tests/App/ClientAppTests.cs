/*
 * Gives the first site two apps, one with a web URL and one whose url is plain text. The test then
 * checks how the client treats each when it is triggered.
 */
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class ClientAppTests
{
    [Fact]
    public void AnnouncedAppsShowAndAWebAppOpensInTheUiWhileAnUnusableLinkIsReported()
    {
        // config["sites"] is cast to a dictionary array so that apps can be added to its first
        // entry.
        using var collective = new TestCollective(config => ((Dictionary<string, object>[])config["sites"])[0]["apps"] = new[]
        {
            new { id = "lab-wiki", name = "Lab wiki", url = "https://wiki.lab.example/" },
            new { id = "lab-notes", name = "Lab notes", url = "notes on the lab" }
        });
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();
        ui.WaitForModel(model => model["shortcuts"]!.AsObject().Count == 2);

        ui.Result("appTriggered", new { id = "lab-wiki" });
        // The web app is handed to the UI as a webLink notification carrying its URL.
        ui.WaitForNotification("webLink", link => (string?)link["url"] == "https://wiki.lab.example/");
        ui.Result("appTriggered", new { id = "lab-notes" });
        // The text-only link produces an unsupported-shortcut action, not a notification.
        ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["id"] == "unsupported-shortcut"));
        ui.ForgetReceived();
        ui.Result("respondUnsupportedShortcut", new { id = "unsupported-shortcut" });

        // Answering it must remove that action from the model.
        ui.WaitForModel(model => model.Actions().All(action => (string?)action!["id"] != "unsupported-shortcut"));
    }
}
