/*
 * Takes what Gateways send about the user: remedy prompts, token renewal and revocation, and
 * session removal. UserActionLifeCycleLogic queues each of these for its logic thread, but
 * UploadLogs goes straight to the remedy action handler.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Turns what Gateways ask of the user into prompts.
/// </summary>
public interface IRemedyConsumer
{
    void HandleDisplayMessage(RemedyDisplayMessage message);
    void HandleOtp(RemedyOtp otp);
    void HandleEnterPassword(RemedyEnterPassword enterPassword);
    void HandleReason(RemedyReason reason);
    void HandleTokenRenewal(TokenRenewal tokenRenewal);
    void HandleTokenRevocation(TokenRevocation tokenRevocation);
    void HandleSessionRemoved(SessionRemoved sessionRemoved);
    void UploadLogs(string id, string hostname, string zipPath);
}
