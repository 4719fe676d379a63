/*
 * Gives alice a message of the day and a password due to expire, signs in, and checks that both
 * prompts appear and that answering them removes them.
 */
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class ControllerMessageTests
{
    [Fact]
    public void TheMessageOfTheDayAndThePasswordWarningShowAfterSignInAndLeaveWhenAnswered()
    {
        using var collective = new TestCollective(config =>
        {
            TestCollective.Alice(config)["messageOfTheDay"] = "Maintenance on Friday.";
            TestCollective.Alice(config)["passwordExpiresInDays"] = 3;
        });
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.AddProfile(collective.Link);
        ui.SignIn();
        ui.WaitForModel(model => model.HasAction("messageOfTheDay") && model.HasAction("passwordExpiration"));
        ui.ForgetReceived();

        // The message is answered with respondMotd. The expiry warning is dismissed with
        // appCancelled, each by its fixed id.
        ui.Result("respondMotd", new { id = "message-of-the-day" });
        ui.Result("appCancelled", new { id = "password-expiration" });

        ui.WaitForModel(model => !model.HasAction("messageOfTheDay") && !model.HasAction("passwordExpiration"));
    }
}
