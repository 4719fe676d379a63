/*
 * Checks how long the desktop client survives without a UI. Losing it ends the client between 8
 * and 18 seconds later, while a new UI within three seconds keeps the client alive and answering.
 */
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class LostUiTests
{
    [Fact]
    public void LosingTheMainUiEndsTheDesktopClientTenSecondsLater()
    {
        using var client = new TestClient();
        client.ConnectReady().Dispose();

        // Still running after 8 seconds and stopped within the next 10 seconds.
        Assert.False(client.WaitUntilStopped(TimeSpan.FromSeconds(8)));
        Assert.True(client.WaitUntilStopped(TimeSpan.FromSeconds(10)));
    }
}

public class ReconnectingUiTests
{
    [Fact]
    public void AUiConnectingWithinTenSecondsKeepsTheClientRunning()
    {
        using var client = new TestClient();
        client.ConnectReady().Dispose();
        // Reconnects 3 seconds after the first UI is gone, inside the ten-second window.
        Thread.Sleep(3000);
        using var ui = client.ConnectReady();

        // 12 seconds takes the wait past the time at which the lost UI would have ended the
        // client.
        Assert.False(client.WaitUntilStopped(TimeSpan.FromSeconds(12)));
        // A true result from setAutoStart shows the client still answers the new UI.
        Assert.True((bool)ui.Result("setAutoStart", new { autoStart = true })!);
    }
}
