/*
 * Wires a fresh set of services for each session that Create builds. Secure storage, settings, the
 * VPN device and the status provider come from the app. The action center, token and certificate
 * providers, device claims handler and Controller API are new for each call. These are shared by
 * the login factory, the connected factory and the session itself.
 */
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Vpn;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds the session of a profile with its own action center, tokens, certificates and
/// Controller connection.
/// </summary>
public class SessionLogicFactory(
    AppConfiguration appConfiguration,
    AppSettings appSettings,
    StatusProvider statusProvider,
    IVpnDevice vpnDevice,
    IShortcutHandler shortcutHandler,
    IVersionUpdateLogic versionUpdateLogic,
    LogPackageHandler logPackageHandler)
{
    /// <summary>
    /// Connection timeout handed to ControllerApi, in seconds.
    /// </summary>
    private const int ConnectionTimeoutSeconds = 10;

    public ISessionLogic Create(Profile profile, bool shouldAutoLogin)
    {
        var secureStorage = appConfiguration.SecureStorage;
        var actionCenter = new ActionCenter(shortcutHandler);
        var tokenProvider = new TokenProvider();
        var deviceClaimsHandler = new DeviceClaimsHandler(appSettings.Setup, appConfiguration, appSettings.ClientType);
        // The certificate provider takes the token provider, and ControllerApi needs both, so this
        // order of construction is required.
        var certificateProvider = new CertificateProvider(secureStorage, tokenProvider);
        var controllerApi = new ControllerApi(secureStorage, appConfiguration.SystemInformationProvider, certificateProvider, tokenProvider,
            appSettings.Setup, deviceClaimsHandler, new OverrideSrcIpProvider(), ConnectionTimeoutSeconds);
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider,
            appConfiguration.SettingsManager.ProtectionProfileMode);
        var providerHandlerFactory = new ProviderHandlerFactory(actionCenter, secureStorage);
        var loginLogicFactory = new LoginLogicFactory(profile, controllerLoginApi, actionCenter, appSettings, secureStorage, providerHandlerFactory);
        var connectedLogicFactory = new ConnectedLogicFactory(appConfiguration.SettingsManager.IsService, actionCenter, controllerApi,
            tokenProvider, certificateProvider, deviceClaimsHandler, appConfiguration.SystemInformationProvider, vpnDevice,
            providerHandlerFactory, logPackageHandler);
        // A pending auto-login request on the profile counts once and is then cleared, so a later
        // Create with shouldAutoLogin false does not sign in by itself unless the profile asks
        // again.
        var autoLogin = shouldAutoLogin || profile.AutoLoginRequested;
        profile.AutoLoginRequested = false;
        return new SessionLogic(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory, connectedLogicFactory,
            appConfiguration, versionUpdateLogic, statusProvider, new SessionDetailsHandler(), certificateProvider, autoLogin,
            appSettings.ClientType, controllerApi);
    }
}
