/*
 * Acts as the hub between the UI and the client logic. Calls such as Ready, Logout, Suspend and
 * the settings setters are forwarded to the setup, session collection, settings and storage
 * components, and events from those components are raised again as its own events. It follows the
 * current session by detaching from the old action center and web status handler and attaching to
 * the new ones, so UI subscribers keep one stable set of events. Many paths end in
 * SendCurrentState so the UI refreshes after each change. SessionCollectionLogic must be assigned
 * before the methods that use it run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui;

public class StatusProvider : IActionCenterConsumer
{
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly ISystemInformationProvider _systemInformationProvider;

    /// <summary>
    /// Subscribes to setup updates, log saving, secure storage reloads and session changes. Nothing
    /// in this class detaches these handlers.
    /// </summary>
    public StatusProvider(
        SetupLogic setupLogic,
        LogPackageHandler logPackageHandler,
        ISettingsManager settingsManager,
        ISecureStorage secureStorage,
        ISystemInformationProvider systemInformationProvider,
        AppSettings appSettings,
        SessionCollection sessionCollection)
    {
        SetupLogic = setupLogic;
        SetupLogic.OnSetupUpdated += SendCurrentState;
        _logPackageHandler = logPackageHandler;
        _logPackageHandler.OnSaveLogs += HandleSaveLogs;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _secureStorage.OnReload += ReloadWebProfiles;
        _systemInformationProvider = systemInformationProvider;
        AppSettings = appSettings;
        _sessionCollection = sessionCollection;
        _sessionCollection.OnSessionChanging += HandleSessionChanging;
        _sessionCollection.OnSessionChanged += HandleSessionChanged;
    }

    public SetupLogic SetupLogic { get; }

    /// <summary>
    /// The getter is private, so outside code can only assign it. Each assignment subscribes to
    /// that instance's state and profile-selection events, and a selected profile is stored as the
    /// settings manager's current profile. Logout, Suspend, Resume, Ready and the profile-selection
    /// members dereference it, so they throw NullReferenceException if it was never set.
    /// </summary>
    public SessionCollectionLogic SessionCollectionLogic
    {
        private get => _sessionCollectionLogic;
        set
        {
            _sessionCollectionLogic = value;
            _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
            _sessionCollectionLogic.OnProfileSelected += profileId => _settingsManager.Profile = profileId;
        }
    }

    public event SuspendOrResumeDelegate OnSuspendOrResume;
    public event CleanUpStateDelegate OnCleanUpState;
    public event SendCurrentStateDelegate OnSendCurrentState;
    public event SendStoredSettingsDelegate OnSendStoredSettings;
    public event ShutdownDelegate OnShutdown;
    public event ReadyDelegate OnReady;
    public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    public event SamlLinkDelegate OnSendSamlLink;
    public event WeblinkActivatedDelegate OnSendWeblink;
    public event AutoLoginCancelledDelegate OnAutoLoginCancelled;
    public event LogoutDelegate OnLogout;
    public event System.Action OnWebStatusUpdated;

    /// <summary>
    /// These are the fallbacks returned when no session is current, so the matching properties
    /// never hand out null.
    /// </summary>
    private readonly AppShortcutStore _defaultShortcutStore = new AppShortcutStore();
    private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();
    private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new SessionDetailsHandler();

    /// <summary>
    /// Every session-dependent property reads through this, so their values follow the session
    /// collection's current session.
    /// </summary>
    private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

    public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;
    public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;
    public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;

    public string HelpUrl => CurrentSessionLogic?.HelpUrl;
    public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;
    /// <summary>
    /// With no session, the status is the enum's default value and Suspended is false.
    /// </summary>
    public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? default;
    public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;
    public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settingsManager.ProfilesControlledByAdminCollectives;
        set => _settingsManager.ProfilesControlledByAdminCollectives = value;
    }

    public readonly AppSettings AppSettings;
    private bool _profilesNeedReload;
    private readonly SessionCollection _sessionCollection;
    private SessionCollectionLogic _sessionCollectionLogic;

    /// <summary>
    /// Returns a fresh empty list when there is no current session.
    /// </summary>
    public List<IAction> GetPendingConsumerActions() => ActionCenter == null ? [] : ActionCenter.GetPendingConsumerActions();
    public IUserAction GetUserActionFromId(string id) => ActionCenter?.GetUserActionFromId(id);

    /// <summary>
    /// ActionCenter and SessionDetailsHandler resolve through CurrentSessionLogic. The removals
    /// therefore act on whichever session is current when this event fires, while the additions go
    /// to the passed sessionLogic. Without the removals, the old session's events would still reach
    /// the UI, and a session attached twice would raise each event twice.
    /// </summary>
    private void HandleSessionChanging(ISessionLogic sessionLogic)
    {
        if (ActionCenter != null)
        {
            ActionCenter.OnPendingConsumerActionsUpdated -= NotifyOnPendingConsumerActionsUpdated;
            ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
            ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
            ActionCenter.OnSendCurrentState -= SendCurrentState;
        }
        if (SessionDetailsHandler != null)
        {
            SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
        }
        // A null sessionLogic means no session follows, so nothing is attached.
        if (sessionLogic == null)
        {
            Log.Info("No session currently in use");
        }
        else
        {
            // A non-null session is expected to provide both a SessionDetailsHandler and an
            // ActionCenter.
            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
            Log.Debug("Session has been updated");
            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdated += NotifyOnPendingConsumerActionsUpdated;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        }
    }

    /// <summary>
    /// Called once the new session is current, so the UI reads web status from the new session
    /// without waiting for its first event.
    /// </summary>
    private void HandleSessionChanged(ISessionLogic sessionLogic)
    {
        if (sessionLogic != null)
        {
            NotifyOnWebStatusUpdated();
        }
    }

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public void CleanState()
    {
        Log.Debug("Clean state");
        OnCleanUpState?.Invoke();
    }

    /// <summary>
    /// Runs a profile reload that ReloadWebProfiles deferred while a connection was active. The
    /// flag is cleared before reloading, so one deferred request leads to one reload.
    /// </summary>
    public void Logout(bool clearCredentials)
    {
        Log.Debug("Logging out");
        _sessionCollectionLogic.Logout(clearCredentials, null);
        if (!_profilesNeedReload)
        {
            return;
        }
        _profilesNeedReload = false;
        SetupLogic.ReloadProfilesForWebAsync();
    }

    public void Suspend()
    {
        Log.Debug("Suspending");
        // Suspend and Resume both raise OnSuspendOrResume and then push the current state.
        SessionCollectionLogic.Suspend();
        NotifyOnSuspendOrResume();
    }

    public void Resume()
    {
        Log.Debug("Resuming");
        SessionCollectionLogic.Resume();
        NotifyOnSuspendOrResume();
    }

    public void Shutdown()
    {
        Log.Debug("Shutting down");
        OnShutdown?.Invoke();
    }

    public void SwitchProfile(string id)
    {
        Log.Debug("Switch profile " + id);
        SetupLogic.SetProfileAsync(id);
    }

    public void AbortProfileSelection() => _sessionCollectionLogic.AbortProfileSelection();
    public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

    /// <summary>
    /// Reloads immediately only when the connection status is Idle; otherwise it sets a flag that
    /// Logout consumes. For example, a storage reload during an active connection postpones the
    /// profile reload until the next Logout call.
    /// </summary>
    public void ReloadWebProfiles()
    {
        Log.Info("Signal received for reloading web profiles.");
        if (ConnectionStatus == Components.Ui.ConnectionStatus.Idle)
        {
            SetupLogic.ReloadProfilesForWebAsync();
        }
        else
        {
            _profilesNeedReload = true;
        }
    }

    /// <summary>
    /// Asks SetupLogic to remove each profile known to the session collection, one call per
    /// profile.
    /// </summary>
    public void ClearProfiles()
    {
        foreach (var profile in _sessionCollection.Profiles)
        {
            SetupLogic.RemoveProfileAsync(profile);
        }
    }

    /// <summary>
    /// Clears secure storage first and then the settings. No state update is sent here.
    /// </summary>
    public void WipeData()
    {
        Log.Debug("Wiping data");
        _secureStorage.Wipe();
        _settingsManager.Wipe();
    }

    /// <summary>
    /// The order matters. The stored blob is loaded first, then AutoSaml and NoIntroMessage are
    /// read back from the settings manager, so AppSettings holds the stored values before OnReady
    /// fires and the state is sent. ShouldAutoLogin is set only after that state push.
    /// </summary>
    public void Ready(ReadyParams readyParams)
    {
        // The guard avoids serializing the parameters to JSON when debug logging is off.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"NotifyOnReady with '{Serializer.ToJson(readyParams)}'");
        }
        Log.Trace("Received ready");
        // A null or empty blob leaves storage and AppSettings untouched.
        if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
        {
            Log.Info("Received storage blob from the UI.");
            _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
            AppSettings.AutoSaml = _settingsManager.AutoSaml;
            AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
            if (AppSettings.NoIntroMessage)
            {
                // With the intro message disabled, the banner is marked as already shown in the
                // session details, or in the default details when no session exists.
                SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
            }
        }
        OnReady?.Invoke();
        SendCurrentState();
        _sessionCollectionLogic.ShouldAutoLogin = readyParams.AutoLogin;
    }

    public void SetAutoStart(bool autoStart)
    {
        // Each of these setters changes one field of the shared AppSettings. UpdateSettings then
        // writes all five flags to the settings manager, not only the changed one.
        AppSettings.AutoStart = autoStart;
        UpdateSettings(AppSettings);
    }

    public void SetAutoSaml(bool autoSaml)
    {
        AppSettings.AutoSaml = autoSaml;
        UpdateSettings(AppSettings);
    }

    public void SetKeepCredentials(bool value)
    {
        AppSettings.KeepCredentials = value;
        UpdateSettings(AppSettings);
    }

    public void SetPinCaching(bool pinCaching)
    {
        AppSettings.PinCaching = pinCaching;
        UpdateSettings(AppSettings);
    }

    public void SetLocale(string locale)
    {
        Log.Info("Setting locale to " + locale + ".");
        // Only changes the language helper. AppSettings is not touched and no state is sent.
        I18NHelper.SetLanguageFromLocale(locale);
    }

    public void SetNoIntroMessage(bool noIntroMessage)
    {
        AppSettings.NoIntroMessage = noIntroMessage;
        UpdateSettings(AppSettings);
    }

    public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
    {
        Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
        // Locale, OS, device id and browser go to the system information provider. The host is
        // kept as AppSettings.BrowserHost, and version is only logged.
        _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
        AppSettings.BrowserHost = host;
    }

    public string SaveLogs() => _logPackageHandler.SaveLogs();

    public void PortalIntroductionShown()
    {
        // Forwards to the session collection logic, so it requires SessionCollectionLogic to be
        // set.
        SessionCollectionLogic.PortalBannerShown();
    }

    public void SendStoredSettings(string secureStorageBlob)
    {
        // Only raises the blob for subscribers; nothing is stored here.
        OnSendStoredSettings?.Invoke(secureStorageBlob);
    }

    private void UpdateSettings(AppSettings settings)
    {
        Log.Trace("[NotifyOnSettingsUpdated]");
        // When running as a service it returns early. Nothing is persisted, no cached pin is
        // removed and no state is sent, although the caller has already changed AppSettings.
        if (_settingsManager.IsService)
        {
            return;
        }
        _settingsManager.AutoStart = settings.AutoStart;
        _settingsManager.AutoSaml = settings.AutoSaml;
        _settingsManager.KeepCredentials = settings.KeepCredentials;
        _settingsManager.PinCaching = settings.PinCaching;
        _settingsManager.NoIntroMessage = settings.NoIntroMessage;
        // Turning pin caching off also removes the cached pin of the selected profile's
        // certificate. This happens only when that profile's identity provider is a
        // CertificateProvider.
        if (!settings.PinCaching)
        {
            (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
        }
        SendCurrentState();
    }

    private void NotifyOnSuspendOrResume()
    {
        Log.Trace("[NotifyOnSuspendOrResume]");
        OnSuspendOrResume?.Invoke();
        SendCurrentState();
    }

    public void NotifyOnProfileConfigurationsUpdated(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        Log.Trace("[NotifyOnProfileConfigurationReceived]");

        // There are three cases: null settings are ignored, a missing collective identifier is
        // logged as a warning, and only otherwise is the configuration handed to SetupLogic. State
        // is sent only in that last case.
        if (profileSettings == null)
        {
            Log.Debug("Empty profile configuration received. Disregarding.");
        }
        else if (configuringCollectiveIdentifier == null)
        {
            Log.Warn("Not possible to configure profiles without collective identifier.");
        }
        else
        {
            var userActionAdded = SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly);
            // If SetupLogic reports that a user action is needed, an action is added whose
            // callback applies the configurations from disk when run. Otherwise any existing
            // profile configuration action is removed.
            if (userActionAdded)
            {
                SessionCollectionLogic.AddProfileConfigurationUserAction(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
            }
            else
            {
                SessionCollectionLogic.RemoveProfileConfigurationUserAction();
            }
            SendCurrentState();
        }
    }
    
    private void NotifyOnPendingConsumerActionsUpdated()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
        // Raised for UI subscribers and followed by a full state push.
        OnPendingConsumerActionsUpdated?.Invoke();
        SendCurrentState();
    }

    private void NotifyOnSendSamlLink(string url, Guid? instance)
    {
        Log.Trace("[NotifyOnSendSamlLink]");
        // Without an instance, only the first subscriber receives the link, called through
        // DynamicInvoke with a null instance, and its exceptions arrive wrapped in
        // TargetInvocationException. With an instance, every subscriber is invoked normally.
        if (!instance.HasValue)
        {
            OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, default(Guid?));
        }
        else
        {
            OnSendSamlLink?.Invoke(url, instance);
        }
    }

    private void NotifyOnWebStatusUpdated()
    {
        OnWebStatusUpdated?.Invoke();
    }

    private void NotifyOnSendWeblink(string url)
    {
        Log.Trace("[NotifyOnSendWeblink]");
        OnSendWeblink?.Invoke(url);
    }

    /// <summary>
    /// Handles log saving. The current session, if any, logs extra information using the temp
    /// directory, and the shortcut store is returned, or the empty default when no session exists.
    /// </summary>
    private AppShortcutStore HandleSaveLogs(string systemTempDir)
    {
        CurrentSessionLogic?.LogExtraInfo(systemTempDir);
        return AppShortcutStore;
    }
}
