/*
 * Builds a JSON-RPC client over a site's text message channel, and serves the calls the Gateway
 * makes back. CreateControlChannelClient turns the site's communication into a stream and frames
 * messages newline-delimited with System.Text.Json. It then listens with a
 * ControlChannelClientRpcService bound to this factory, so incoming calls land on the Handle
 * methods here. Remedy calls pass to the remedy consumer unchanged. App updates go into the shared
 * ClientAppSource under this factory's siteId. Log requests pack the logs before uploading them.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Opens the control channel to the Gateway of a site: JSON-RPC over the site's text message
/// channel, with what the Gateway asks of the client handed to the remedy consumer; a refused
/// notification answers with its own error code.
/// </summary>
public class ControlChannelFactory(
    int apiVersion,
    string siteId,
    string gatewayName,
    string debugName,
    ITextMessageCommunicationFactory vpnCommunicationFactory,
    IRemedyConsumer remedyConsumer,
    ISiteStatusProvider siteStatusProvider,
    ITokenProvider tokenProvider,
    ClientAppSource clientAppSource,
    LogPackageHandler logPackageHandler) : IControlChannelFactory, IControlChannelRemedyEvents
{
    /// <summary>
    /// Each call opens its own stream and JSON-RPC connection, and returns them wrapped in a new
    /// ControlChannelClient carrying the API version.
    /// </summary>
    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        Log.Debug(debugName.CreateCallerLog($"Opening the control channel to '{gatewayName}'."));
        var stream = vpnCommunicationFactory.Create(siteId).AsStream(debugName);
        var rpc = new NoStackTraceJsonRpc(new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter()),
            new ControlChannelClientRpcService(this))
        {
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(debugName)
        };
        // Calls from the Gateway are served from this point on, even before the client is handed
        // back.
        rpc.StartListening();
        return new ControlChannelClient(rpc, apiVersion, debugName);
    }

    public void CleanUp()
    {
    }

    /// <summary>
    /// Each remedy method forwards its argument to the remedy consumer as it came.
    /// </summary>
    public void HandleDisplayMessage(RemedyDisplayMessage message) => remedyConsumer.HandleDisplayMessage(message);

    public void HandleOtp(RemedyOtp otp) => remedyConsumer.HandleOtp(otp);

    public void HandleEnterPassword(RemedyEnterPassword enterPassword) => remedyConsumer.HandleEnterPassword(enterPassword);

    public void HandleReason(RemedyReason reason) => remedyConsumer.HandleReason(reason);

    public void HandleTokenRenewal(TokenRenewal tokenRenewal) => remedyConsumer.HandleTokenRenewal(tokenRenewal);

    public void HandleTokenRevocation(TokenRevocation tokenRevocation) => remedyConsumer.HandleTokenRevocation(tokenRevocation);

    public void HandleSessionRemoved(SessionRemoved sessionRemoved) => remedyConsumer.HandleSessionRemoved(sessionRemoved);

    public void UploadLogs(string id, string hostname, string zipPath) => remedyConsumer.UploadLogs(id, hostname, zipPath);

    /// <summary>
    /// Replaces this site's entry in the shared source and raises its Version, which
    /// ClientAppLogic.Process picks up on its next run. A null Apps is stored as an empty set.
    /// </summary>
    public void HandleAppUpdate(AppsContract apps) => clientAppSource.Update(siteId, apps.Apps);

    /// <summary>
    /// Packs the logs and uploads them to the Controller, as the Gateway asked.
    /// </summary>
    public void HandleSendLogs(string id, string hostname) => UploadLogs(id, hostname, logPackageHandler.SaveLogs());
}
