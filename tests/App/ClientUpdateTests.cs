/*
 * Replaces xdg-open with a script that records its argument. Signs in to a controller that offers
 * a client update package, accepts the offer, and checks that the downloaded file under the
 * client's data folder is what the installer received.
 */
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class ClientUpdateTests
{
    [Fact]
    public void TheControllersUpdateIsDownloadedOfferedAndHandedToTheInstaller()
    {
        // The installer is xdg-open; one of the test's own, first on PATH, records what it is given.
        var opener = Directory.CreateTempSubdirectory("opener-").FullName;
        var opened = Path.Combine(opener, "opened.txt");
        // The script writes its first argument to a .part file and then renames it. The polling
        // loop below therefore sees opened.txt only once it is complete.
        File.WriteAllText(Path.Combine(opener, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}.part' && mv '{opened}.part' '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(opener, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", opener + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var collective = new TestCollective(config => config["clientUpdatePackage"] = "client-update.deb");
        File.WriteAllText(Path.Combine(collective.Folder, "client-update.deb"), "a client package");
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();

        // Accepts only once the update action shows isDownloading as false.
        ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["type"] == "clientNewUpdate" && !(bool)action["details"]!["isDownloading"]!));
        ui.Result("respondClientUpdate", new { id = "new-client-update" });

        // Polls every 100 ms for up to 10 seconds. If the file never appears, ReadAllText below
        // throws.
        for (var end = DateTime.UtcNow.AddSeconds(10); !File.Exists(opened) && DateTime.UtcNow < end; Thread.Sleep(100))
        {
        }

        var package = File.ReadAllText(opened).Trim();
        // The package is stored as updates/client-update.deb in the client's data folder, and its
        // content must match the controller's file.
        Assert.Equal(Path.Combine(client.DataFolder, "updates", "client-update.deb"), package);
        Assert.Equal("a client package", File.ReadAllText(package));
    }
}
