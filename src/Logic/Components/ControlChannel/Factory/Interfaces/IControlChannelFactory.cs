/*
 * Creates control channel clients for a Gateway logic, and declares a CleanUp step.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;

public interface IControlChannelFactory
{
    IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);
    void CleanUp();
}
