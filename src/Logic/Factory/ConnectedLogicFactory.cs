/*
 * Builds the logic parts of a connected session from services shared across the session.
 * CreateVpnDriverLogic stores the driver it makes, and CreateSitesLogic hands that stored driver
 * to the gateway factory as its control channel source. CreateVpnDriverLogic must therefore be
 * called first, or the null-forgiven field is still null. One ClientAppSource instance is shared
 * by the sites logic and the client app logic.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds what a signed-in session runs: the parts share the session's tokens, certificates and
/// action center, and the gateways' control channels go through the session's VPN driver.
/// </summary>
public class ConnectedLogicFactory(
    bool isService,
    ActionCenter actionCenter,
    ControllerApi controllerApi,
    ITokenProvider tokenProvider,
    ICertificateProvider certificateProvider,
    DeviceClaimsHandler deviceClaimsHandler,
    ISystemInformationProvider systemInformationProvider,
    IVpnDevice vpnDevice,
    ProviderHandlerFactory providerHandlerFactory,
    LogPackageHandler logPackageHandler)
{
    /// <summary>
    /// Device claims update interval handed to ControllerLogic, in seconds: five minutes.
    /// </summary>
    private const int DeviceClaimsUpdateSeconds = 300;

    private readonly ClientAppSource _clientAppSource = new();
    private VpnDriverLogic? _vpnDriverLogic;

    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData) => new();

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) =>
        new DeviceNetworkLogic(tokenProvider, siteStatusProvider, systemInformationProvider);

    /// <summary>
    /// Each call replaces the stored driver; later CreateSitesLogic calls use the newest one.
    /// </summary>
    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider) =>
        _vpnDriverLogic = new VpnDriverLogic(vpnDevice, siteStatusProvider, tokenProvider, certificateProvider);

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) =>
        new(actionCenter, controllerApi, deviceClaimsHandler, providerHandlerFactory, loginData, tokenProvider);

    /// <summary>
    /// The tokenProvider parameter shadows the constructor's one, so the gateway factory and
    /// SitesLogic get this argument, while the other parts get the constructor's.
    /// </summary>
    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
    {
        var gatewayLogicFactory = new GatewayLogicFactory(_vpnDriverLogic!, tokenProvider, deviceClaimsHandler, siteStatusProvider,
            userActionLifeCycleLogic, logPackageHandler);
        return new SitesLogic(gatewayLogicFactory, _clientAppSource, siteStatusProvider, tokenProvider, certificateProvider);
    }

    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic) =>
        new(_clientAppSource, actionCenter);

    /// <summary>
    /// The controller URL and identity provider come from loginData; isService and the claims
    /// interval come from this factory.
    /// </summary>
    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider) =>
        new(isService, loginData.ControllerUrl, loginData.IdentityProvider, controllerApi, userActionLifeCycleLogic, tokenProvider,
            certificateProvider, siteStatusProvider, DeviceClaimsUpdateSeconds);
}
