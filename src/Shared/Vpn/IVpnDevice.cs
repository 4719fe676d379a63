using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;

namespace Shared.Vpn;

/// <summary>
/// A VPN device that connects to the sites of a deployment and carries their control channels.
/// </summary>
public interface IVpnDevice
{
    event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
    event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    void Deploy(string deploymentJson, string p12, string ca);

    void SendToServer(VpnDriverControlChannelMessageContract contract);

    void Restart();

    void Logout(bool undeploy = true);
}
