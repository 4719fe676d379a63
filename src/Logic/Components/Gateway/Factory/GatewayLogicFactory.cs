/*
 * Builds per-gateway logic objects from the entitlement data held by the token provider.
 * CreateGatewayLogic looks up the site's token and the named gateway, and returns null when either
 * is missing. Otherwise it assembles a control channel factory for that site's API version, plus
 * two retry timers, and hands them with the shared providers to a new GatewayLogic.
 * GetNumberOfGateways does the same site lookup to count that site's gateways.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Extensions;
using Shared.Client.Tokens;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory(
    ITextMessageCommunicationFactory vpnCommunicationFactory,
    ITokenProvider tokenProvider,
    IDeviceClaimsTokenConsumer deviceTokenConsumer,
    ISiteStatusProvider siteStatusProvider,
    IRemedyConsumer remedyConsumer,
    LogPackageHandler logPackageHandler)
    : IGatewayLogicFactory
{
    public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName,
        Logic.Components.ClientApps.ClientAppSource clientAppSource)
    {
        // Find returns the first token whose site name equals siteId; the null-conditional chain
        // yields null when there is no authorization data.
        EntitlementToken? token = tokenProvider.AuthorizationData?.Tokens
            .Find(token => token.SiteInfo.Name == siteId);
        GatewayInfo? gateway = token?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);
        // This one check covers missing authorization data, an unknown site and an unknown gateway
        // name.
        if (gateway is null) return null;

        // The null-forgiving token! holds because gateway can only be non-null when a token was
        // found.
        ControlChannelFactory controlChannelFactory = new(
            token!.SiteInfo.ApiVersion,
            siteId,
            gatewayName,
            debugName,
            vpnCommunicationFactory,
            remedyConsumer,
            siteStatusProvider,
            tokenProvider,
            clientAppSource,
            logPackageHandler);

        // This value needs to stay in sync with the PortalController.TimeImmediateUserAction default value
        RetryTimerIncreasing sessionTimeoutRetryTimer = new(1, 30, RetryTimer.Behavior.Inactive);

        // This value needs to stay in sync with Java clients value for a forced session timeout retry  
        RetryTimerIncreasing forcedTimeoutRetryTimer = new(3, 10, RetryTimer.Behavior.Inactive);

        // Logged once per successful creation, before the GatewayLogic object itself is built.
        Debug.Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));

        return new GatewayLogic(
            siteId,
            gatewayName,
            debugName,
            controlChannelFactory,
            tokenProvider,
            deviceTokenConsumer,
            sessionTimeoutRetryTimer,
            forcedTimeoutRetryTimer);
    }

    public int GetNumberOfGateways(string siteId)
    {
        // Yields 0 when authorization data is absent, when no token matches siteId, or when the
        // site lists no gateways.
        return tokenProvider.AuthorizationData?.Tokens
            .Find(token => token.SiteInfo.Name == siteId)?.SiteInfo.Gateways.Count ?? 0;
    }
}
