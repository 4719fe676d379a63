/*
 * Checks that a failed connection attempt leaves ControllerCoreApi uninitialized. The test
 * connects to a port on which nothing listens, expects an IOException from Initialize, and then
 * checks IsInitialized.
 */
using System.Net;
using System.Net.Sockets;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Tests.Logic;

public class ControllerCoreApiTests
{
    [Fact]
    public void AControllerThatCannotBeReachedLeavesTheApiUninitialized()
    {
        // Binding to port 0 makes the system pick a free port. Stopping the listener right away
        // leaves that port closed, so the connection attempt to it fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var api = new ControllerCoreApi(new OverrideSrcIpProvider(), 1);

        Assert.Throws<IOException>(() => api.Initialize(new ControllerUrl(new Uri($"https://localhost:{port}/")), null));

        Assert.False(api.IsInitialized);
    }
}
