/*
 * Sets a one-minute inactivity timeout, signs in, stays idle, and waits for the sign-out caused by
 * inactivity.
 */
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class IdleTests
{
    [Fact]
    public void ASessionWithoutActivityIsSignedOutWithTheIdleReasonAfterTheControllersTimeout()
    {
        using var collective = new TestCollective(config =>
        {
            config["inactivityTimeoutMinutes"] = 1;
            config["networkInactivityTimeoutEnabled"] = true;
        });
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();

        // Waits up to 120 seconds, well past the one-minute timeout, for a logoutError that
        // mentions inactivity.
        var model = ui.WaitForModel(model => model.Actions().Any(action => ((string?)action!["logoutError"])?.Contains("inactivity") == true),
            TimeSpan.FromSeconds(120));
        Assert.Null(model.Username());
    }
}
