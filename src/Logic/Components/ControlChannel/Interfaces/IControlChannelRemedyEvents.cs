using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// What a Gateway asks of the client over its control channel: the remedies for the user, and the
/// apps and logs it wants.
/// </summary>
public interface IControlChannelRemedyEvents : IRemedyConsumer
{
    void HandleAppUpdate(AppsContract apps);
    void HandleSendLogs(string id, string hostname);
}
