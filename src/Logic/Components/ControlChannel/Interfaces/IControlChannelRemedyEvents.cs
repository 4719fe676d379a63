using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// What a Gateway asks of the client over its control channel.
/// </summary>
public interface IControlChannelRemedyEvents
{
    void HandleDisplayMessage(RemedyDisplayMessage message);
    void HandleOtp(RemedyOtp otp);
    void HandleEnterPassword(RemedyEnterPassword enterPassword);
    void HandleReason(RemedyReason reason);
    void HandleTokenRenewal(TokenRenewal tokenRenewal);
    void HandleTokenRevocation(TokenRevocation tokenRevocation);
    void HandleSessionRemoved(SessionRemoved sessionRemoved);
    void HandleAppUpdate(AppsContract apps);
    void HandleSendLogs(string id, string hostname);
}
