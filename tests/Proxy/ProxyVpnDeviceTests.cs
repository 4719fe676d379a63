/*
 * Checks that ProxyVpnDevice.Deploy returns for a deployment with an empty site list, and that the
 * device is not left redeploying.
 */
using Shared.Proxy;
using Shared.Vpn;

namespace Shared.Client.Tests.Proxy;

public class ProxyVpnDeviceTests
{
    [Fact]
    public void ADeploymentWithoutSitesEndsTheDeploy()
    {
        var device = new ProxyVpnDevice(new NullProxyAutoConfig(), "localhost", 0, 0, 1);

        var deploy = Task.Run(() => device.Deploy("{\"sites\":[]}", "p12", "ca"));

        // The wait is bounded at ten seconds, so a Deploy that never returns fails the test
        // instead of blocking it.
        Assert.True(deploy.Wait(TimeSpan.FromSeconds(10)));
        Assert.False(device.IsRedeploying);
    }
}
