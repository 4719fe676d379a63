/*
 * Runs one VPN client profile session as a state machine that moves from logging in, to logged in,
 * to disconnecting, and back to logging in. A periodic Process call first applies any queued state
 * and then lets the current state object do its work. That work reaches back into
 * ProcessLoggingIn, ProcessSubLogic and ProcessDisconnecting. PrepareState and DiscardState create
 * and tear down the per-state helper logics (controller, sites, VPN driver, device network, user
 * actions, client apps), which share the LoginData built from the profile. Token, network, update
 * and policy events feed into that state. Logout requests are only queued and take effect on the
 * next Process tick.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Base.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using CertificateProvider = Shared.Client.Logic.IdentityProviders.CertificateProvider;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Holds the current SessionLogicState and the helper logics it needs. Most helper fields are null
/// outside the logged-in phase, and methods that use them with the null-forgiving operator expect
/// that phase.
/// </summary>
public class SessionLogic : IStateLogic, ISessionLogic
{
    /// <summary>
    /// Summary of how many sites are connected, as reported by the sites logic through
    /// GetConnectedSites.
    /// </summary>
    public enum ConnectedSitesStatus
    {
        None, // none of the sites are connected
        Partially, // some of the sites are connected
        All, // all site are connected
    }

    /// <summary>
    /// Read from the current internal state, so it changes with every state transition; Resume also
    /// writes it directly on that state.
    /// </summary>
    public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;
    public IActionCenter ActionCenter { get; }
    public SessionDetailsHandler SessionDetailsHandler { get; }
    /// <summary>
    /// False whenever there is no site status provider, which is the case before the logged-in
    /// state is prepared and after the disconnecting state is discarded.
    /// </summary>
    public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;
    public Profile Profile { get; }
    /// <summary>
    /// Set by IsControllerReachable when the controller cannot be reached because of an I/O
    /// failure.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; }

    /// <summary>
    /// Every assignment pushes the whole current state to the status provider, even when the same
    /// value is assigned again.
    /// </summary>
    public ControllerDefinedClientSettings? ClientSettings
    {
        get => _clientSettings;
        private set
        {
            Log.Debug("New client settings from controller.");
            _clientSettings = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Like ClientSettings, every assignment triggers a state push to the UI side.
    /// </summary>
    public string? HelpUrl
    {
        get => _helpUrl;
        private set
        {
            _helpUrl = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Built fresh on each access from the lowercase SHA-256 thumbprint of the CA certificate and
    /// the controller host, and passed along with profile settings so they can be tied to that
    /// collective.
    /// </summary>
    private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier =>
        new(_certificateProvider.CaCertificate.GetSha256ThumbprintLower(), _loginData.ControllerUrl.Url.Host);

    /// <summary>
    /// Working when the VPN driver is working or the sites logic is in any non-idle status; Idle
    /// only when both are idle. Both helpers must exist, which holds only while logged in.
    /// </summary>
    public LogicStatus Status
    {
        get
        {
            if (_vpnDriverLogic!.Status == LogicStatus.Working)
            {
                return LogicStatus.Working;
            }

            return _sitesLogic!.Status != LogicStatus.Idle ? LogicStatus.Working : LogicStatus.Idle;
        }
    }

    private ControllerDefinedClientSettings? _clientSettings;
    private string? _helpUrl;
    private readonly StatusProvider _statusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LoginLogicFactory _loginLogicFactory;
    private readonly ConnectedLogicFactory _connectedLogicFactory;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly IPlatformTools _platformTools;
    private readonly ClientType _clientType;
    private readonly ControllerApi _controllerApi;
    private readonly LoginData _loginData;
    private VpnDriverLogic? _vpnDriverLogic;
    private ControllerLogic? _controllerLogic;
    private LoginLogic? _loginLogic;
    private UserActionLifeCycleLogic? _userActionLifeCycleLogic;
    private SitesLogic? _sitesLogic;
    private SiteStatusProvider? _siteStatusProvider;
    private IDeviceNetworkLogic? _deviceNetworkLogic;
    private ClientAppLogic? _clientAppLogic;
    /// <summary>
    /// Error to show on the next login pass; ProcessLoggingIn hands it to the login logic once and
    /// then clears it.
    /// </summary>
    private ErrorMessage? _logoutErrorMessage;
    /// <summary>
    /// Chosen by the last Logout call and read by both ProcessDisconnecting and the next login
    /// pass.
    /// </summary>
    private bool _removeCredentialsOnLogout;
    /// <summary>
    /// Becomes false after the first logout, so every login logic created afterwards is built
    /// without auto-login.
    /// </summary>
    private bool _shouldAutoLogin;
    /// <summary>
    /// Set at the start of Dispose so that a late entitlement update does not start a client
    /// auto-update.
    /// </summary>
    private bool _disposing;
    private SessionLogicState _internalState;
    /// <summary>
    /// Written by the public Logout and consumed at the start of the next Process call.
    /// </summary>
    private SessionLogicState? _queuedState;
    /// <summary>
    /// Guards _lastNetworkActivity, which the driver idle-status event writes and
    /// EvaluateIdleTimeout reads, possibly from different threads.
    /// </summary>
    private readonly object _networkActivityLock = new();
    private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

    /// <summary>
    /// Subscribes to action center, token, session detail, controller API, update, network and
    /// device claim events, then moves from the initial idle state into logging in. The login data
    /// starts from the profile's controller URL and identity provider.
    /// </summary>
    public SessionLogic(ActionCenter actionCenter, Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        bool shouldAutoLogin,
        ClientType clientType,
        ControllerApi controllerApi)
    {
        ActionCenter = actionCenter;
        // An initial idle state gives the transition into LoggingInState at the end of the
        // constructor a previous state to leave.
        _internalState = new IdleState(this);
        Profile = profile;
        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _loginLogicFactory = loginLogicFactory;
        _connectedLogicFactory = connectedLogicFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _statusProvider = statusProvider;
        _certificateProvider = certificateProvider;
        _settingsManager = appConfig.SettingsManager;
        _secureStorage = appConfig.SecureStorage;
        _platformTools = appConfig.PlatformTools;
        SessionDetailsHandler = sessionDetailsHandler;
        _shouldAutoLogin = shouldAutoLogin;
        _clientType = clientType;
        _controllerApi = controllerApi;
        _loginData = new LoginData
        {
            ControllerUrl = profile.ControllerUrl,
            IdentityProvider = profile.IdentityProvider
        };

        ActionCenter.OnAppShortcutLaunched += HandleAppShortcutLaunched;
        tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
        tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
        tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokens;
        tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdated;
        SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;
        _controllerApi.OnForceProfileSettings += HandleForceProfileSettings;
        _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;
        // Registering for address changes can fail on some platforms; the session then runs on
        // without address change handling and only logs a warning.
        try
        {
            NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
        }
        catch (NetworkInformationException exception)
        {
            Log.Warn("Failed to add network address change listener: " + exception.GetMessage());
        }

        _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
        // The transition comes last, so all handlers are wired before the login logic is prepared.
        UpdateInternalState(new LoggingInState(this));
    }

    /// <summary>
    /// Unsubscribes every handler wired in the constructor, then disposes whichever helper logics
    /// currently exist. The null-conditional calls let this work from any state.
    /// </summary>
    public void Dispose()
    {
        Log.Debug("Begin dispose");
        // Set before unsubscribing so an entitlement update already in flight skips auto-update.
        _disposing = true;
        ActionCenter.OnAppShortcutLaunched -= HandleAppShortcutLaunched;
        _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
        _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
        _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokens;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdated;
        SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;
        _versionUpdateLogic.UpdateStateChanged -= HandleUpdateStateChanged;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;
        _controllerApi.OnForceProfileSettings -= HandleForceProfileSettings;
        try
        {
            NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
        }
        catch (NetworkInformationException exception)
        {
            Log.Debug("Failed to remove network address change listener: " + exception.GetMessage());
        }

        _logoutErrorMessage = null;

        _controllerLogic?.Dispose();
        _userActionLifeCycleLogic?.Dispose();
        _clientAppLogic?.Dispose();
        _loginLogic?.Dispose();
        _sitesLogic?.Dispose();
        _siteStatusProvider?.Dispose();
        _vpnDriverLogic?.Dispose();

        Log.Debug("Dispose finished");
    }

    /// <summary>
    /// Does nothing while disconnected. Otherwise it marks sites suspended and synchronizes an
    /// empty site set with the forced-update flag set, so every site is dropped. It then runs the
    /// driver and client apps once so they react right away, because ProcessSubLogic skips them
    /// while suspended.
    /// </summary>
    public void Suspend(bool byPolicy = false)
    {
        if (ConnectionStatus.IsDisconnected()) return;

        if (_siteStatusProvider != null)
        {
            _siteStatusProvider.Suspended = true;
        }

        SessionDetailsHandler.Suspend(byPolicy);

        var currentTime = Time.GetTimeInSecondsSinceStart();

        _sitesLogic!.SynchronizeSites(new Sites.Types.Sites(), true, currentTime);
        ProcessVpnDriver(currentTime);
        _clientAppLogic!.Process();
    }


    /// <summary>
    /// Forwards controller-pushed profile settings to the status provider with the force flag
    /// always set.
    /// </summary>
    private void HandleForceProfileSettings(ProfileSettingsContract profileSettings)
    {
        _statusProvider.NotifyOnProfileConfigurationsUpdated(
            profileSettings,
            ConfiguringCollectiveIdentifier,
            true
        );
    }

    /// <summary>
    /// Marks the session Connecting, restarts the device claim timer and clears suspension.
    /// Refreshing the site config lets the next ProcessSubLogic rebuild the site list normally.
    /// </summary>
    public void Resume()
    {
        _internalState.ConnectionStatus = ConnectionStatus.Connecting;
        _controllerLogic!.ResetDeviceClaimUpdateTimer();
        SessionDetailsHandler.Resume();
        if (_siteStatusProvider != null)
        {
            _siteStatusProvider.Suspended = false;
            _siteStatusProvider.UpdateSiteConfig();
        }
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.OnPortalBannerShown();
    }

    /// <summary>
    /// Wraps the callback as a consumable, which is buffered until user action logic exists or
    /// consumed at once if it already does.
    /// </summary>
    public void HandleProfileConfigurationChanged(Func<Task> applyProfileConfiguration)
    {
        AddConsumable(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
    }

    public void AbortPendingUserActions(Type type)
    {
        _userActionLifeCycleLogic?.RemoveRequests(type);
    }

    public ConnectedSitesStatus GetConnectedSites()
    {
        return _sitesLogic!.GetConnectedSites();
    }

    /// <summary>
    /// Adds short name, description and entitlement count from each site's entitlement token. A
    /// site with no token gets null text and a count of 0; a null site list is passed to the
    /// session details unchanged.
    /// </summary>
    private void UpdateAvailableSites()
    {
        var availableSites = _sitesLogic!.GetSites();

        availableSites?.ForEach(site =>
        {
            var result = _tokenProvider.GetEntitlementToken(site.Name);
            site.ShortName = result?.SiteInfo.ShortName;
            site.Description = result?.SiteInfo.Description;
            site.EntitlementCount = result?.SiteEntitlements.Entitlements.Count ?? 0;
        });

        SessionDetailsHandler.UpdateSites(availableSites);
    }

    /// <summary>
    /// Checks two timeouts against the same limit, in seconds. For example,
    /// InactivityTimeoutMinutes 15 gives 900, and a userSecondsIdle of 901 signs out. Nothing is
    /// checked when the session is disconnected and not suspended, or when there is no
    /// authentication data or its timeout is 0 or less.
    /// </summary>
    public void EvaluateIdleTimeout(int userSecondsIdle, Time currentTime)
    {
        if ((_internalState.ConnectionStatus.IsDisconnected() && !IsSuspended) ||
            _tokenProvider.AuthenticationData is not { InactivityTimeoutMinutes: > 0 })
        {
            return;
        }

        // Idle timeout relates to user activity on the computer.
        // Network inactivity timeout relates to activity on the virtual network.
        var timeout = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;
        if (userSecondsIdle > timeout)
        {
            Log.Info($"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
            IdleTimeoutLogout(currentTime);
            return;
        }

        // Network inactivity is checked only when the authentication data enables it, and only
        // after the user idle check has passed.
        if (!_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
        {
            return;
        }

        // Time since the driver last reported traffic, measured from _lastNetworkActivity under
        // the lock.
        double networkSecondsIdle;
        lock (_networkActivityLock)
        {
            networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
        }

        if (networkSecondsIdle > timeout)
        {
            Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                     $"for {networkSecondsIdle:F0} seconds.");
            IdleTimeoutLogout(currentTime);
        }
    }

    /// <summary>
    /// Only records the options and queues DisconnectingState; the work happens on the next Process
    /// tick. A second call before that tick overwrites the earlier flag and message.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage? errorMessage = null)
    {
        Log.Debug($"Logout request with '{removeCredentials}'");

        _removeCredentialsOnLogout = removeCredentials;
        _logoutErrorMessage = errorMessage;
        _queuedState = new DisconnectingState(this);
    }

    /// <summary>
    /// Runs the controller API initialization on the thread pool and blocks until it finishes. Only
    /// an AggregateException wrapping an IOException counts as unreachable: it records
    /// UnavailableAt, cleans up the API and returns false. Other failures, including cancellation
    /// of the wait, propagate to the caller.
    /// </summary>
    public bool IsControllerReachable(CancellationToken cancellationToken)
    {
        try
        {
            var task = Task.Run(
                () => _controllerApi.Initialize(_loginData.ControllerUrl, _certificateProvider.CaCertificate),
                cancellationToken);
            task.Wait(cancellationToken);
        }
        catch (AggregateException exception) when (exception.InnerException is IOException)
        {
            UnavailableAt = DateTimeOffset.UtcNow;
            _controllerApi.CleanUp();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Session-level cleanup shared by every disconnect. It also stops later login logics from
    /// auto-logging in and unpauses the platform.
    /// </summary>
    private void Logout()
    {
        Log.Info("Logging out from gateways and cleaning up.");
        _shouldAutoLogin = false;
        _tokenProvider.CleanUp();
        _platformTools.Pause = false;
        Log.Info("Logout done.");
    }

    /// <summary>
    /// Removes the client certificate, stored credentials and OIDC refresh token; used only when a
    /// logout asked for credentials to be removed.
    /// </summary>
    private void ClearLoginSettings()
    {
        Log.Info("Removing VPN certificate.");
        _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);
        Log.Info("Removing credentials.");
        _secureStorage.RemoveCredentials(_settingsManager.Profile);
        Log.Info("Removing OIDC refresh token.");
        _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
    }

    /// <summary>
    /// Restarts the controller's device claim timer and marks entitlement tokens as Expired.
    /// </summary>
    private void HandleDeviceClaimsNeedUpdate()
    {
        _controllerLogic!.ResetDeviceClaimUpdateTimer();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
    }

    private void HandleNetworkSuspend()
    {
        Suspend(true);
    }

    private void HandleNetworkResume()
    {
        Resume();
    }

    /// <summary>
    /// After an IP change, restarts the controller retry and device claim timers. It marks
    /// entitlement tokens as Expiring rather than Expired.
    /// </summary>
    private void HandleIpAddressChange()
    {
        _controllerLogic!.ResetRetryTimer();
        _controllerLogic.ResetDeviceClaimUpdateTimer();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
    }

    /// <summary>
    /// Drops any buffered update consumable first so that only the latest update result waits in
    /// the login data.
    /// </summary>
    private void HandleUpdateStateChanged(UpdateClientResult updateResult)
    {
        _loginData.Consumables.RemoveAll(consumable => consumable is UpdateClientConsumable);
        var updateConsumable = new UpdateClientConsumable(updateResult);
        AddConsumable(updateConsumable);
    }

    /// <summary>
    /// Before the logged-in state is prepared, and again after it is discarded, there is no user
    /// action logic, so consumables wait in LoginData. PrepareState hands that list over when the
    /// logged-in state starts.
    /// </summary>
    private void AddConsumable(IConsumable updateConsumable)
    {
        if (_userActionLifeCycleLogic == null)
        {
            _loginData.Consumables.Add(updateConsumable);
        }
        else
        {
            _userActionLifeCycleLogic.Consume(updateConsumable);
        }
    }

    /// <summary>
    /// Only failed shortcut launches produce a user-facing consumable.
    /// </summary>
    private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
    {
        if (!succeeded)
        {
            AddConsumable(new UnsupportedShortcutConsumable(source));
        }
    }

    private void HandleSessionDetailsUpdated()
    {
        _statusProvider.SendCurrentState();
    }

    private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
    }

    /// <summary>
    /// Address changes are ignored until the session is in LoggedInState; afterwards they reset the
    /// device network logic's timeout.
    /// </summary>
    private void HandleNetworkAddressChanged(object? sender, EventArgs args)
    {
        if (_internalState is not LoggedInState)
        {
            Log.Debug("Ignoring network change because we haven't logged in yet.");
            return;
        }

        _deviceNetworkLogic?.ResetTimeout(3);
    }

    /// <summary>
    /// Turns the driver's idle report into the time of last activity: a report of 120 seconds moves
    /// _lastNetworkActivity to now minus 120 seconds.
    /// </summary>
    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        lock (_networkActivityLock)
        {
            _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
        }
    }

    /// <summary>
    /// Credentials are kept when the app keeps credentials or the identity provider has remember-me
    /// set. With neither set, forgetCredentials is false and the logout removes credentials. The
    /// logout carries a localized sign-out-after-idle message.
    /// </summary>
    private void IdleTimeoutLogout(Time currentTime)
    {
        var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;
        var keepCredentials = _statusProvider.AppSettings.KeepCredentials;

        var forgetCredentials = keepCredentials || rememberMe;
        Logout(!forgetCredentials,
            new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));

        if (IsSuspended)
        {
            //  Ensures that the driver is closed.
            Process(currentTime);
        }
    }

    /// <summary>
    /// Runs for every entitlement token update. It resets the device network timeout, forwards
    /// profile settings for client types that support them, and applies controller client settings
    /// and policy toggles. It can then start a client auto-update.
    /// </summary>
    private void HandleEntitlementTokenUpdated(AuthorizationData authorizationData)
    {
        _deviceNetworkLogic?.ResetTimeout();

        bool shouldForce;
        // Web, Connector and Sso clients skip profile settings. Others force them when the
        // settings say so, and a Headless client always forces them.
        if (_clientType is not (ClientType.Web or ClientType.Connector or ClientType.Sso))
        {
            shouldForce = authorizationData.ProfileSettings?.Force == true ||
                          _clientType == ClientType.Headless;
            _statusProvider.NotifyOnProfileConfigurationsUpdated(
                authorizationData.ProfileSettings,
                ConfiguringCollectiveIdentifier,
                shouldForce
            );
        }
        else if (authorizationData.ProfileSettings?.ControlledByAdmin == true)
        {
            Log.Info("Client type doesn't support profile configuration. Disregarding.");
        }

        // These values come from the token provider's current authorization data, not from the
        // argument.
        ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
        HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;
        _settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(ClientSettings);

        // A Toggle of Default leaves the local setting as it is; Enabled or Disabled overrides it.
        if (_clientSettings != null)
        {
            if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
            {
                Log.Info(
                    "Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                _secureStorage.RemoveCredentials(_settingsManager.Profile);
            }

            if (_clientSettings.SamlAutoSignIn != Toggle.Default)
            {
                _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
            }

            if (_clientSettings.AutoStart != Toggle.Default)
            {
                _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
            }
        }

        Log.Trace("Client auto-update URL '" + authorizationData.ClientUpdateUrl + "'");
        if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
        {
            return;
        }

        // An update is started only with a non-empty URL and while the session is not being
        // disposed.
        if (_disposing)
        {
            Log.Debug("Skipping auto-update because disposing");
            return;
        }

        Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");
        _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate);
    }

    public void HandleConnectionStatusChanged()
    {
        _statusProvider.SendCurrentState();
    }

    /// <summary>
    /// The queued state is applied first, so a Logout made since the last tick takes effect before
    /// the state runs. An InvalidOperationException from the state is logged, and the controller
    /// and login logics are disposed but left in their fields.
    /// </summary>
    public void Process(Time currentTime)
    {
        UpdateToQueuedState();
        try
        {
            _internalState.Process(currentTime);
        }
        catch (InvalidOperationException exception)
        {
            Log.Warn("InvalidOperationException in Session Process: " + exception.Message);

            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
        }
    }

    /// <summary>
    /// Does nothing when the platform says it should not run. Device network logic runs even while
    /// suspended, so network changes can still be handled; everything else waits until the session
    /// is resumed.
    /// </summary>
    internal void ProcessSubLogic(Time currentTime)
    {
        if (!_platformTools.ShouldIBeRunning)
        {
            return;
        }

        _deviceNetworkLogic!.Process(currentTime);

        if (IsSuspended)
        {
            return;
        }

        // Order matters: user actions, controller and driver run first, then sites are
        // synchronized from the status provider's change set, then client apps and finally the
        // site list shown to the user.
        _userActionLifeCycleLogic!.Process();
        _controllerLogic!.Process(currentTime);
        ProcessVpnDriver(currentTime);

        var siteUpdate = _siteStatusProvider!.GetSitesOnChange(out var linkableSites);

        _sitesLogic!.SynchronizeSites(linkableSites, siteUpdate, currentTime);

        _clientAppLogic!.Process();

        UpdateAvailableSites();
    }

    /// <summary>
    /// An incompatible driver API is only logged. A driver malfunction queues a logout that keeps
    /// credentials and shows the exception message.
    /// </summary>
    private void ProcessVpnDriver(Time currentTime)
    {
        try
        {
            _vpnDriverLogic!.Process(currentTime);
        }
        catch (ApiVersionIncompatibleException exception)
        {
            Log.Error("Incompatible TUN driver detected. Details: " + exception.Message);
        }
        catch (VpnDriverMalfunctionException exception)
        {
            Log.Error("Error in TUN driver. Error: " + exception.Message);
            Logout(false, new ErrorMessage(exception.Message));
        }
    }

    /// <summary>
    /// The login logic gets the pending error and the remove-credentials flag. The error is cleared
    /// right after, so it is shown on one pass only. When login finishes, the session moves to
    /// LoggedInState with the configured connecting timeout and runs the connected helpers in the
    /// same tick.
    /// </summary>
    internal void ProcessLoggingIn(Time currentTime)
    {
        var routeDataInitialized = _loginLogic!.Process(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
        _logoutErrorMessage = null;
        if (!routeDataInitialized) return;

        Log.Debug("Login finished.");

        UpdateInternalState(new LoggedInState(this,
            _settingsManager.TimeoutSettings.ConnectingStatusTimeout));
        _deviceNetworkLogic?.Process(currentTime); // handles initial network changes
        ProcessVpnDriver(currentTime);
        ProcessSubLogic(currentTime);
    }

    /// <summary>
    /// Clears stored login data and related state only when the logout asked for it, then does the
    /// common cleanup. It carries the keep-me-signed-in policy into the next login and goes back to
    /// LoggingInState.
    /// </summary>
    internal void ProcessDisconnecting()
    {
        Log.Info("Disconnecting.");
        if (_removeCredentialsOnLogout)
        {
            // Cookies, remember-me and a certificate pin are removed along with credentials, so
            // the next login cannot reuse any of them.
            ClearLoginSettings();
            _platformTools.ClearCookies();
            _statusProvider.AppSettings.Setup.ClearRememberMe();
            (Profile.IdentityProvider as CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
        }

        Logout();

        // Carries the controller's keep-me-signed-in policy into the login data used by the next
        // login logic.
        _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;

        ActionCenter.CleanUp();
        SessionDetailsHandler.CleanUp();

        //  Load default profile configurations
        _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();

        //  Login again
        UpdateInternalState(new LoggingInState(this));

        //  Update profiles after loaded profile configurations
        _statusProvider.SetupLogic.RefreshSelectedProfileAsync();

        Log.Debug($"Disconnect complete, internal state '{_internalState}'");
    }

    /// <summary>
    /// Creates the helpers a state needs. For LoggedInState the site status provider is built first
    /// because most other helpers take it. Buffered consumables are handed to the new user action
    /// logic, and the network activity time is reset so the network idle timeout counts from login.
    /// </summary>
    public void PrepareState(IInternalState internalState)
    {
        Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");
        switch (internalState)
        {
            case LoggingInState:
            {
                _loginLogic = _loginLogicFactory.Create(_loginData, _shouldAutoLogin,
                    _clientType == ClientType.Sso);
                break;
            }
            case LoggedInState:
            {
                _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);
                _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                _deviceNetworkLogic.Initialize();
                _deviceNetworkLogic.OnSuspend += HandleNetworkSuspend;
                _deviceNetworkLogic.OnResume += HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;
                _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
                lock (_networkActivityLock)
                {
                    _lastNetworkActivity = DateTimeOffset.UtcNow;
                }

                _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                _userActionLifeCycleLogic.OnLogout += Logout;
                _userActionLifeCycleLogic.Consume(_loginData.Consumables);
                _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic,
                    _siteStatusProvider);
                _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider,
                    _sitesLogic, _userActionLifeCycleLogic);
                _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);

                _controllerLogic =
                    _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic,
                        _siteStatusProvider);
                _controllerLogic.OnLogout += Logout;
                _siteStatusProvider.UpdateSiteConfig();
                break;
            }
        }
    }

    /// <summary>
    /// Leaving LoggedInState releases only the controller and user action logics and detaches the
    /// driver idle handler. Device network, driver, site status, sites and client app logics stay
    /// alive until DisconnectingState is discarded.
    /// </summary>
    public void DiscardState(IInternalState internalState)
    {
        Log.Debug("Discard state '" + internalState.PrintClassName() + "'");
        switch (internalState)
        {
            case LoggingInState:
            {
                _loginLogic = null;
                break;
            }
            case LoggedInState:
            {
                _controllerLogic!.OnLogout -= Logout;
                _controllerLogic.Dispose();
                _controllerLogic = null;
                _userActionLifeCycleLogic!.OnLogout -= Logout;
                _userActionLifeCycleLogic!.Dispose();
                _userActionLifeCycleLogic = null;
                _vpnDriverLogic!.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                break;
            }
            case DisconnectingState:
            {
                _deviceNetworkLogic!.OnSuspend -= HandleNetworkSuspend;
                _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                _deviceNetworkLogic = null;
                _vpnDriverLogic!.Dispose();
                _vpnDriverLogic = null;
                _siteStatusProvider!.Dispose();
                _siteStatusProvider = null;
                _sitesLogic!.Dispose();
                _sitesLogic = null;
                _clientAppLogic!.Dispose();
                _clientAppLogic = null;
                break;
            }
        }
    }

    /// <summary>
    /// Writes the current entitlement contracts as indented JSON to entitlements.json in the given
    /// directory, replacing any existing file. The driver adds its own info when it exists.
    /// </summary>
    public void LogExtraInfo(string systemTempDir)
    {
        var content = this.SessionDetailsHandler.GetEntitlementsContracts().ToJson(Serializer.IndentedJson);
        File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), content);

        _vpnDriverLogic?.LogExtraInfo();
    }

    /// <summary>
    /// The queued state is cleared after the attempt even when the transition is refused.
    /// </summary>
    private void UpdateToQueuedState()
    {
        if (_queuedState == null) return;

        Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
        UpdateInternalState(_queuedState);
        _queuedState = null;
    }

    /// <summary>
    /// The current state decides through DoTransition whether the move is allowed. When it is
    /// refused, the state stays as it is and nothing is logged.
    /// </summary>
    private void UpdateInternalState(SessionLogicState newState)
    {
        if (!_internalState.DoTransition(newState)) return;

        Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
        _internalState = newState;
    }
}
