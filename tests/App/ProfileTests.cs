/*
 * Drives the client end to end through its UI connection against a test controller to check
 * profile handling: link validation, adding, selecting and removing profiles, messages for links
 * the controller cannot serve, and profile lists the controller pushes. Each test builds a
 * TestCollective and a TestClient and connects a UI that has sent ready. It then issues calls and
 * waits for the model the client sends back to reach a given state. Persistence is checked by
 * reading profiles.json in the client's data folder.
 */
using Shared.Client.Logic.Components.Session;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class ProfileTests
{
    [Fact]
    public void AProfileLinkIsValidatedAndAddsAProfileThatAsksForSignIn()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        // Using declarations dispose in reverse order, so the UI connection closes first, then the
        // client, then the controller.
        using var ui = client.ConnectReady();

        // The controller's own link passes validation while a plain https address does not.
        Assert.True((bool)ui.Result("validateUrl", new { url = collective.Link })!);
        Assert.False((bool)ui.Result("validateUrl", new { url = "https://localhost/" })!);
        // A link with an identity provider but no caFingerprint makes setProvidedUrl answer with
        // an error object instead of a result, here with code -12.
        Assert.Equal(-12, (int)ui.Call("setProvidedUrl", new { url = "sdp://localhost/?identityProvider=local" })["error"]!["code"]!);

        // AddProfile hands back the new profile's id, which both the model and the saved file must
        // carry.
        var id = ui.AddProfile(collective.Link);

        // Models arrive asynchronously, so the test waits for one with exactly one profile instead
        // of reading a single model.
        var model = ui.WaitForModel(model => model["profiles"]!.AsArray().Count == 1);
        Assert.Equal(id, (string?)model["profiles"]![0]!["id"]);
        // Finding the id in profiles.json shows the profile was written to disk and not only held
        // in memory.
        Assert.Contains(id, File.ReadAllText(Path.Combine(client.DataFolder, "profiles.json")));
    }

    [Fact]
    public void WebStatusUpdatesComeFromTheCurrentSessionToEachListener()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        var status = client.Host.StatusProvider;
        // Records which SessionDetailsHandler the status provider holds at each web status event.
        var handlersSeen = new List<SessionDetailsHandler>();
        status.OnWebStatusUpdated += () =>
        {
            // The event can be raised on a thread other than the test's, so the list is locked
            // both here and where it is read.
            lock (handlersSeen)
            {
                handlersSeen.Add(status.SessionDetailsHandler);
            }
        };
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        lock (handlersSeen)
        {
            // The first event must already see the handler that is current once the profile is
            // added.
            Assert.Same(status.SessionDetailsHandler, handlersSeen[0]);
        }

        // A listener subscribed after earlier events must still be told of later ones; signing in
        // has to raise one within 30 seconds.
        using var laterListener = new ManualResetEventSlim();
        status.OnWebStatusUpdated += laterListener.Set;
        ui.SignIn();

        Assert.True(laterListener.Wait(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void AProfileIsSelectedAndRemovedAndTheOtherOneTakesOver()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        var lab = ui.AddProfile(collective.Link);
        // A second profile for the same controller, told apart by its profileName, made by
        // replacing Lab with Other in the link.
        var other = ui.AddProfile(collective.Link.Replace("profileName=Lab", "profileName=Other"));

        // Lab is selected and the model is awaited before removal, so the profile removed is the
        // selected one.
        ui.Result("setProfile", new { profile = lab });
        ui.WaitForModel(model => (string?)model["selectedProfile"] == lab);
        ui.Result("removeProfile", new { profile = lab });

        // Removing the selected profile leaves one profile, and that remaining one becomes
        // selected.
        ui.WaitForModel(model => model["profiles"]!.AsArray().Count == 1 && (string?)model["selectedProfile"] == other);
        Assert.DoesNotContain(lab, File.ReadAllText(Path.Combine(client.DataFolder, "profiles.json")));
    }

    [Fact]
    public void ALinkWhoseCertificateOrProviderTheControllerDoesNotHaveShowsWhy()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        // Inserting 00 after caFingerprint= and then dropping the two characters just before
        // &identityProvider keeps the fingerprint's length but shifts it, so ab…yz becomes 00ab…wx
        // and no longer matches the controller's CA.
        var wrongFingerprint = collective.Link.Replace("caFingerprint=", "caFingerprint=00");
        wrongFingerprint = wrongFingerprint.Remove(wrongFingerprint.IndexOf("&identityProvider", StringComparison.Ordinal) - 2, 2);

        ui.Result("setProvidedUrl", new { url = wrongFingerprint });
        // The mismatch is reported as an action whose message mentions the certificate.
        ui.WaitForModel(model => model.Actions().Any(action => ((string?)action!["message"])?.Contains("certificate") == true));
        // A provider name the controller does not know gives a message naming the identity
        // provider instead.
        ui.Result("setProvidedUrl", new { url = collective.Link.Replace("identityProvider=local", "identityProvider=nobody") });
        ui.WaitForModel(model => model.Actions().Any(action => ((string?)action!["message"])?.Contains("identity provider") == true));
    }

    [Fact]
    public void AControllerWhoseCertificateIsRefusedAtSetupShowsWhy()
    {
        using var collective = new TestCollective();
        // A second, separate test controller whose link reaches the client after a profile for the
        // first one exists.
        using var otherCollective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);

        // setProvidedUrl returns the id of the profile it creates; the link is renamed to Other so
        // its name differs from the first profile's Lab.
        var other = (string)ui.Result("setProvidedUrl", new { url = otherCollective.Link.Replace("profileName=Lab", "profileName=Other") })!;

        // The new profile becomes selected even though its controller's certificate is refused,
        // and the refusal shows up as a message.
        ui.WaitForModel(model => (string?)model["selectedProfile"] == other
            && model.Actions().Any(action => ((string?)action!["message"])?.Contains("certificate") == true));
    }

    [Fact]
    public void AProfileConfigurationFromTheControllerIsAppliedWhenTheUserAgrees()
    {
        // Alice's controller configuration carries profile settings listing one link to localhost
        // port 1 named Pushed; only that name is checked at the end.
        using var collective = new TestCollective(config => TestCollective.Alice(config)["profileSettings"] = new
        {
            profiles = new[] { "sdp://localhost:1/?caFingerprint=" + new string('a', 64) + "&identityProvider=local&profileName=Pushed" }
        });
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);

        // The configuration reaches the client after sign-in, as a profileConfigurationUpdate
        // action.
        ui.SignIn();
        var model = ui.WaitForModel(model => model.HasAction("profileConfigurationUpdate"));
        // The action's id is what respondProfileConfigurationUpdate needs in order to accept that
        // update.
        var actionId = (string)model.Actions().First(action => (string?)action!["type"] == "profileConfigurationUpdate")!["id"]!;
        ui.Result("respondProfileConfigurationUpdate", new { id = actionId });

        // Agreeing makes a profile named Pushed appear in the model's list.
        ui.WaitForModel(model => model["profiles"]!.AsArray().Any(profile => (string?)profile!["name"] == "Pushed"));
    }
}
