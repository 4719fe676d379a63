/*
 * Covers password sign-in, remembered credentials across restarts, and the suspend, resume and
 * logout calls. Tests that restart the client share one temporary data folder between two
 * TestClient instances: the first signs in with rememberMe, and the second starts from what was
 * left behind, with or without auto-login. RememberedProfile builds such a folder for the tests
 * that only need the second start.
 */
using System.Text;
using System.Text.Json.Nodes;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class SignInTests
{
    [Fact]
    public void AWrongPasswordShowsItsErrorUntilRemovedAndTheRightOneSignsIn()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);

        ui.Result("loginCredentials", new { username = TestCollective.Username, password = "wrong" });
        // A wrong password shows up as an error on one of the actions.
        ui.WaitForModel(model => model.Actions().Any(action => action!["error"] != null));
        // The error stays until removeLoginError is called; after that the credentials form is
        // back and no action carries an error.
        ui.Result("removeLoginError");
        ui.WaitForModel(model => model.HasAction("loginCredentials") && model.Actions().All(action => action!["error"] == null));

        // SignIn returns the model right after sign-in, which is still connecting.
        Assert.Equal("connecting", (string?)ui.SignIn()["connectionStatus"]);
        var entitlements = ui.Result("getEntitlements")!.AsArray();
        // The first entitlement name of each site, in order: Lab wiki, then Office wiki.
        Assert.Equal(["Lab wiki", "Office wiki"], entitlements.Select(site => (string?)site!["entitlements"]![0]!["name"]));
    }

    [Fact]
    public void RememberedCredentialsComeBackInTheBlobAndSignInAtTheNextStart()
    {
        using var collective = new TestCollective();
        // The folder outlives the first client so the second one can start from it.
        var dataFolder = Directory.CreateTempSubdirectory("client-test-").FullName;
        string blob;
        using (var first = new TestClient(dataFolder))
        {
            using var ui = first.ConnectReady();
            ui.AddProfile(collective.Link);
            ui.SignIn(rememberMe: true);
            // Waits for a storedSettings notification whose base64 blob, decoded as UTF-8,
            // contains the password, showing that rememberMe put the credentials into the blob.
            blob = (string)ui.WaitForNotification("storedSettings", settings =>
                Encoding.UTF8.GetString(Convert.FromBase64String((string)settings["storedSettingsBlob"]!)).Contains(TestCollective.Password))["storedSettingsBlob"]!;
        }

        // With storage.json gone, the second start has to rely on the blob handed to ready.
        File.Delete(Path.Combine(dataFolder, "storage.json"));
        using var second = new TestClient(dataFolder);
        // With autoLogin and the blob, the restarted client signs alice in without any sign-in
        // call from the UI.
        using var restarted = second.ConnectReady(autoLogin: true, storedSettingsBlob: blob);

        restarted.WaitForModel(model => model.Username() == TestCollective.Username);
    }

    [Fact]
    public void ReadyWithoutAutoLoginShowsTheFormOfARememberedProfile()
    {
        using var collective = new TestCollective();
        var dataFolder = RememberedProfile(collective);

        using var second = new TestClient(dataFolder);
        // A second UI open before ready makes a session made too early all but certain.
        using var other = second.Connect();
        using var restarted = second.ConnectReady(autoLogin: false);

        restarted.WaitForModel(model => model.HasAction("loginCredentials"));
        // With autoLogin off no username may appear for three seconds, so the TimeoutException
        // from WaitForModel is the passing outcome.
        Assert.Throws<TimeoutException>(() => restarted.WaitForModel(model => model.Username() != null, TimeSpan.FromSeconds(3)));
    }

    [Fact]
    public void CancellingAutoSignInWhileTheControllerIsAwayShowsTheFormWhenItIsBack()
    {
        using var collective = new TestCollective();
        var dataFolder = RememberedProfile(collective);

        // Declared outside the callback because they are created while the controller is stopped
        // and used after it is back.
        TestClient? second = null;
        UiConnection? restarted = null;
        collective.Restart(whileStopped: () =>
        {
            second = new TestClient(dataFolder);
            restarted = second.ConnectReady(autoLogin: true);
            // While the controller is down the client shows a message about connecting, and that
            // is when the auto sign-in is cancelled.
            restarted.WaitForModel(model => model.Actions().Any(action => ((string?)action!["message"])?.Contains("connect", StringComparison.OrdinalIgnoreCase) == true));
            restarted.Result("cancelAutoLogin");
        });

        using (second)
        using (restarted)
        {
            // Once the controller is back the credentials form appears and nobody is signed in,
            // because the auto sign-in was cancelled.
            var model = restarted!.WaitForModel(model => model.HasAction("loginCredentials"));
            Assert.Null(model.Username());
        }
    }

    /// <summary>
    /// A data folder whose profile of the Controller has its credentials remembered.
    /// </summary>
    private static string RememberedProfile(TestCollective collective)
    {
        // The client is disposed on return, leaving the profile and the remembered credentials in
        // the folder for a later TestClient.
        var dataFolder = Directory.CreateTempSubdirectory("client-test-").FullName;
        using var client = new TestClient(dataFolder);
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn(rememberMe: true);
        return dataFolder;
    }

    [Fact]
    public void SignOutSuspendAndResumeChangeTheSessionState()
    {
        using var collective = new TestCollective();
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();

        ui.Call("suspend");
        // Suspend shows up as the suspended flag in the model.
        ui.WaitForModel(model => (bool)model["suspended"]!);
        ui.Call("resume");
        // Resume clears the flag and reconnects with alice still signed in.
        ui.WaitForModel(model => !(bool)model["suspended"]! && (string?)model["connectionStatus"] == "connecting" && model.Username() != null);
        ui.Call("logout");

        // Logout returns the client to idle, with no user and the credentials form shown.
        ui.WaitForModel(model => (string?)model["connectionStatus"] == "idle" && model.Username() == null && model.HasAction("loginCredentials"));
    }
}
