/*
 * Exposes the JSON-RPC surface that a connected front end calls. Most calls build a contract
 * object, wrap it in a matching contract-logic object and pass it to the shared
 * EmpowerIncomingContractLogic, and the result of ContractResponse goes back to the caller. A few
 * calls skip that path and act directly on the incoming logic (ready, logout, suspend, resume,
 * quit) or on StatusProvider (saveLogs and the banner, intro-message and web-profile calls). Each
 * instance is fixed to one connection kind by two flags set in the constructor. Two private guards
 * read those flags and reject a call before any logic runs if the connection may not make it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// That class is a concrete implementation of the JsonRpc on frontend, should be always camelCase
/// </summary>
public class EmpowerRpcService
{
    /// <summary>
    /// Read for the client type in ready, and called directly for saving logs, the portal banner,
    /// the intro-message flag and reloading web profiles.
    /// </summary>
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerIncomingContractLogic _incomingContractLogic;
    /// <summary>
    /// Only OnlyAllowMainConnection reads this; when true, a non-web connection gets past that
    /// guard.
    /// </summary>
    private readonly bool _isMainConnection;
    /// <summary>
    /// Read by both guards: when true, a connection gets past OnlyAllowMainConnection but
    /// NotAllowedOnWeb throws.
    /// </summary>
    private readonly bool _isWebConnection;
    /// <summary>
    /// Copied into LoginSamlContract by loginSaml and switchUserExternal, so SAML login contracts
    /// carry this instance id.
    /// </summary>
    private readonly Guid _liveAppInstance;

    /// <summary>
    /// The isWeb argument is stored in _isWebConnection, and together with isMainConnection it
    /// decides which guarded calls this instance accepts. For example, isMainConnection false and
    /// isWeb false makes every OnlyAllowMainConnection call throw, while suspend and resume still
    /// work.
    /// </summary>
    public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic,
        bool isMainConnection, bool isWeb, Guid liveAppInstance)
    {
        // These constructor inputs are important for later use, so we need to hold onto them for later
        _statusProvider = statusProvider;
        _incomingContractLogic = incomingContractLogic;
        _isMainConnection = isMainConnection;
        _isWebConnection = isWeb;
        _liveAppInstance = liveAppInstance;
    }

    /// <summary>
    /// No guard runs here, so any connection kind can call ready. Ready is invoked first, and the
    /// client-type check reads AppSettings after it. For Web clients a remove-login-error contract
    /// is then processed, and its result is not returned because this method is void.
    /// </summary>
    public void ready(bool autoLogin = true, string? storedSettingsBlob = null)
    {
        // This starts AppSettings.json loading 
        _incomingContractLogic.Ready(new ReadyParams { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob });

        // This is cleanup for a web browser only, when login issues were present within multiple client instances
        if (_statusProvider.AppSettings.ClientType == ClientType.Web)
            _incomingContractLogic
                .ContractResponse<RespondGenericContract>(new RemoveLoginErrorContractLogic(
                    new RespondGenericContract()));
    }

    /// <summary>
    /// This is the common shape: log, guard, then build the contract, wrap it in its logic type and
    /// return the ContractResponse result as object. Logging comes before the guard, so a rejected
    /// call still leaves a debug entry. The guard comes before ContractResponse, so a rejected call
    /// runs no contract logic.
    /// </summary>
    public object setProfile(string profile)
    {
        Debug.Log.Debug($"setProfile to '{profile}'");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<SetProfileContract>(new SetProfileContractLogic(new SetProfileContract
                { Profile = profile }));
    }

    /// <summary>
    /// Reuses SetProfileContract as the payload but sends it through RemoveProfileContractLogic.
    /// The two guards together admit only a main connection that is not web: a web connection
    /// passes the first guard and fails the second, and a non-main desktop connection fails the
    /// first.
    /// </summary>
    public object removeProfile(string profile)
    {
        Debug.Log.Debug($"removeProfile '{profile}'");
        OnlyAllowMainConnection();
        NotAllowedOnWeb();
        return _incomingContractLogic
            .ContractResponse<SetProfileContract>(new RemoveProfileContractLogic(new SetProfileContract
                { Profile = profile }));
    }

    /// <summary>
    /// Same two-guard rule as removeProfile, so web clients receive the -10 error.
    /// </summary>
    public object setAutoStart(bool autoStart)
    {
        Debug.Log.Debug($"SetAutoStart to '{autoStart}'");
        OnlyAllowMainConnection();
        NotAllowedOnWeb();
        return _incomingContractLogic
            .ContractResponse<SetAutoStartContract>(new SetAutoStartContractLogic(new SetAutoStartContract
                { AutoStart = autoStart }));
    }

    /// <summary>
    /// Only the main-connection guard runs here, so web connections may change this setting too.
    /// </summary>
    public object setAutoSaml(bool autoSaml)
    {
        Debug.Log.Debug($"SetAutoSaml to '{autoSaml}'");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<SetAutoSamlContract>(new SetAutoSamlContractLogic(new SetAutoSamlContract
                { AutoSaml = autoSaml }));
    }

    /// <summary>
    /// Guarded like setAutoSaml, so web connections are accepted; the enabled argument becomes
    /// KeepCredentials in the contract.
    /// </summary>
    public object setKeepCredentials(bool enabled)
    {
        Debug.Log.Debug($"SetKeepCredentials to '{enabled}'");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<SetKeepCredentialsContract>(new SetKeepCredentialsContractLogic(
                new SetKeepCredentialsContract { KeepCredentials = enabled }));
    }

    /// <summary>
    /// Both guards apply, so PIN caching can only be changed from a main desktop connection.
    /// </summary>
    public object setPinCaching(bool pinCaching)
    {
        Debug.Log.Debug($"SetPinCaching to '{pinCaching}'");
        OnlyAllowMainConnection();
        NotAllowedOnWeb();
        return _incomingContractLogic
            .ContractResponse<SetPinCachingContract>(new SetPinCachingContractLogic(new SetPinCachingContract
                { PinCaching = pinCaching }));
    }

    /// <summary>
    /// Sends an empty VerifyUserApprovalContract, so the outcome depends on the logic object alone.
    /// </summary>
    public object verifyUserApproval(string? a = null)
    {
        Debug.Log.Debug($"VerifyUserApproval");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<VerifyUserApprovalContract>(
                new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()));
    }

    /// <summary>
    /// Uses the same SetMimeUrlContractLogic as setMimeUrl but fills only Url, leaving AutoLogin at
    /// the contract's default.
    /// </summary>
    public object setProvidedUrl(string url)
    {
        Debug.Log.Debug($"SetProvidedUrl with '{url}'");
        OnlyAllowMainConnection();
        NotAllowedOnWeb();
        return _incomingContractLogic
            .ContractResponse<UrlContract>(new SetMimeUrlContractLogic(new UrlContract { Url = url }));
    }

    /// <summary>
    /// Uses the same UrlContract shape as the two URL setters, handled by ValidateUrlContractLogic
    /// instead.
    /// </summary>
    public object validateUrl(string url)
    {
        Debug.Log.Debug($"ValidateUrl with '{url}'");
        OnlyAllowMainConnection();
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse<UrlContract>(
            new ValidateUrlContractLogic(new UrlContract { Url = url }));
    }

    /// <summary>
    /// Unlike setProvidedUrl, this passes the caller's autoLogin flag into the contract.
    /// </summary>
    public object setMimeUrl(string url, bool autoLogin)
    {
        Debug.Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        OnlyAllowMainConnection();
        NotAllowedOnWeb();
        return _incomingContractLogic
            .ContractResponse<UrlContract>(new SetMimeUrlContractLogic(new UrlContract
                { Url = url, AutoLogin = autoLogin }));
    }

    /// <summary>
    /// There is no guard here, so a secondary or web connection can change the locale.
    /// </summary>
    public object setLocale(string locale)
    {
        Debug.Log.Debug($"setLocale to '{locale}'");
        return _incomingContractLogic
            .ContractResponse<SetLocaleContract>(new SetLocaleContractLogic(new SetLocaleContract
                { Locale = locale }));
    }

    /// <summary>
    /// The debug line includes the username but not the password. Both stored-credential flags
    /// default to false when the caller omits them.
    /// </summary>
    public object loginCredentials(string username, string password, bool rememberMe = false,
        bool useStoredCredentials = false)
    {
        Debug.Log.Debug($"LoginCredentials with username '{username}'");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<LoginCredentialsContract>(new LoginCredentialsContractLogic(
                new LoginCredentialsContract
                {
                    Username = username, Password = password, RememberMe = rememberMe,
                    UseStoredCredentials = useStoredCredentials
                }));
    }

    /// <summary>
    /// Shares LoginSamlContractLogic with switchUserExternal; the two differ only in SwitchUser,
    /// which is left at its default here.
    /// </summary>
    public object loginSaml(string? a = null)
    {
        Debug.Log.Debug($"LoginSaml");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<LoginSamlContract>(new LoginSamlContractLogic(
                new LoginSamlContract { LiveAppInstance = _liveAppInstance }));
    }

    /// <summary>
    /// Sets SwitchUser to true on the same SAML contract and logic that loginSaml uses.
    /// </summary>
    public object switchUserExternal(string? a = null)
    {
        Debug.Log.Debug($"SwitchUserExternal");
        OnlyAllowMainConnection();
        return _incomingContractLogic.ContractResponse<LoginSamlContract>(new LoginSamlContractLogic(
            new LoginSamlContract { SwitchUser = true, LiveAppInstance = _liveAppInstance }));
    }

    /// <summary>
    /// Only the thumbprint is filled in. The Pin field is filled by loginCertificatePin, which uses
    /// a different logic type.
    /// </summary>
    public object loginCertificate(string thumbprint)
    {
        Debug.Log.Debug($"LoginCertificate");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<LoginCertificateContract>(new LoginCertificateContractLogic(
                new LoginCertificateContract { Thumbprint = thumbprint }));
    }

    /// <summary>
    /// Shares LoginCertificatePinContractLogic with loginCertificatePinCancel; here Pin is set and
    /// CancelPin stays at its default.
    /// </summary>
    public object loginCertificatePin(string pin)
    {
        Debug.Log.Debug($"LoginCertificatePin");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<LoginCertificateContract>(new LoginCertificatePinContractLogic(
                new LoginCertificateContract { Pin = pin }));
    }

    /// <summary>
    /// Sends CancelPin true with no Pin through the same PIN logic that loginCertificatePin uses.
    /// </summary>
    public object loginCertificatePinCancel(string? a = null)
    {
        Debug.Log.Debug($"LoginCertificatePinCancel");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<LoginCertificateContract>(new LoginCertificatePinContractLogic(
                new LoginCertificateContract { CancelPin = true }));
    }

    /// <summary>
    /// Sets only Refresh, and the contract is handled by LoginCertificateRefreshLogic.
    /// </summary>
    public object loginCertificateRefresh(string? a = null)
    {
        Debug.Log.Debug($"loginCertificateRefresh");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<LoginCertificateContract>(new LoginCertificateRefreshLogic(
                new LoginCertificateContract { Refresh = true }));
    }

    /// <summary>
    /// loginMfaFido2Pin also uses LoginMfaCodeContract; the logic type, not the payload, tells the
    /// two apart.
    /// </summary>
    public object loginMfaCode(string pin)
    {
        Debug.Log.Debug($"LoginMfaCode");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<LoginMfaCodeContract>(new LoginMfaCodeContractLogic(
                new LoginMfaCodeContract { Pin = pin }));
    }

    /// <summary>
    /// Sends an EmptyContract, as loginMfaPush and the abort and cancel calls do, so the logic type
    /// alone selects the action.
    /// </summary>
    public object loginMfaFido2(string? a = null)
    {
        Debug.Log.Debug($"LoginMfaFido2");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract()));
    }

    public object loginMfaFido2Pin(string pin)
    {
        Debug.Log.Debug($"LoginMFaFido2Pin");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<LoginMfaCodeContract>(new LoginMfaFido2PinContractLogic(
                new LoginMfaCodeContract { Pin = pin }));
    }

    public object loginMfaPush(string? a = null)
    {
        Debug.Log.Debug($"LoginMfaPush");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// ready runs this same logic for web clients, but here it is guarded and its response is
    /// returned.
    /// </summary>
    public object removeLoginError(string? a = null)
    {
        Debug.Log.Debug("removeLoginError");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RemoveLoginErrorContractLogic(
                new RespondGenericContract()));
    }

    /// <summary>
    /// Abort, cancel-auto-login and cancel-login each send an EmptyContract and differ only in
    /// their logic type.
    /// </summary>
    public object abortProfileSelection(string? a = null)
    {
        Debug.Log.Debug($"AbortProfileSelection");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<EmptyContract>(new AbortProfileSelectionContractLogic(new EmptyContract()));
    }

    public object cancelAutoLogin(string? a = null)
    {
        Debug.Log.Debug($"CancelAutoLogin");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<EmptyContract>(new CancelAutoLoginContractLogic(new EmptyContract()));
    }

    public object cancelLogin(string? a = null)
    {
        Debug.Log.Debug($"CancelLogin");
        OnlyAllowMainConnection();
        return _incomingContractLogic.ContractResponse<EmptyContract>(new CancelLoginContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// Calls Logout directly instead of going through ContractResponse, so nothing is returned to
    /// the caller.
    /// </summary>
    public void logout(string? a = null)
    {
        Debug.Log.Debug($"Logout");
        OnlyAllowMainConnection();
        _incomingContractLogic.Logout();
    }

    /// <summary>
    /// Only the web guard applies, so a non-main desktop connection may suspend, unlike quit;
    /// resume follows the same rule.
    /// </summary>
    public void suspend(string? a = null)
    {
        Debug.Log.Debug($"Suspend");
        NotAllowedOnWeb();
        _incomingContractLogic.Suspend();
    }

    public void resume(string? a = null)
    {
        Debug.Log.Debug($"Resume");
        NotAllowedOnWeb();
        _incomingContractLogic.Resume();
    }

    /// <summary>
    /// Logged at info level, unlike the other calls. Both guards run before Shutdown, so only a
    /// main non-web connection can reach it.
    /// </summary>
    public void quit(string? a = null)
    {
        Debug.Log.Info($"Quit request received from UI.");
        OnlyAllowMainConnection();
        NotAllowedOnWeb();
        _incomingContractLogic.Shutdown();
    }

    /// <summary>
    /// The respond calls carry the id of the item they answer. Most of them, like this one, have no
    /// guard and are accepted from any connection.
    /// </summary>
    public object respondMotd(string id)
    {
        Debug.Log.Debug($"respondMotd with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RespondMotdContractLogic(new RespondGenericContract
                { Id = id }));
    }

    public object respondUnsupportedShortcut(string id)
    {
        Debug.Log.Debug($"respondUnsupportedShortcut with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RespondUnsupportedShortcutContractLogic(
                new RespondGenericContract { Id = id }));
    }

    /// <summary>
    /// Activate and deactivate share UserActionContract and differ only in logic type; neither is
    /// guarded.
    /// </summary>
    public object activateUserAction(string id)
    {
        Debug.Log.Debug($"activateUserAction with id: {id}");
        return _incomingContractLogic
            .ContractResponse<UserActionContract>(new ActivateActionContractLogic(new UserActionContract { Id = id }));
    }

    public object deactivateUserAction(string id)
    {
        Debug.Log.Debug($"deactivateUserAction with id: {id}");
        return _incomingContractLogic
            .ContractResponse<UserActionContract>(new DeactivateActionContractLogic(new UserActionContract
                { Id = id }));
    }

    public object respondMessage(string id)
    {
        Debug.Log.Debug($"RespondMessage with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RespondMessageContractLogic(new RespondGenericContract
                { Id = id }));
    }

    /// <summary>
    /// The reason text is written to the debug log along with the id.
    /// </summary>
    public object respondReason(string id, string reason)
    {
        Debug.Log.Debug($"RespondReason with id:" + id + " and reason: " + reason);
        return _incomingContractLogic
            .ContractResponse<RespondReasonContract>(new RespondReasonContractLogic(new RespondReasonContract
                { Id = id, Reason = reason }));
    }

    /// <summary>
    /// Only the id is logged; the password is passed on in RespondCredentialsContract.
    /// </summary>
    public object respondRenewCredentials(string id, string password)
    {
        Debug.Log.Debug($"RespondRenewCredentials with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondCredentialsContract>(new RespondRenewCredentialsContractLogic(
                new RespondCredentialsContract { Id = id, Password = password }));
    }

    public object respondRenewCertificate(string id)
    {
        Debug.Log.Debug($"RespondRenewCertificate with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RespondRenewCertificateContractLogic(new RespondGenericContract
                { Id = id }));
    }

    public object respondRenewCertificatePin(string id, string pin)
    {
        Debug.Log.Debug($"RespondRenewCertificatePin with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondCertificatePinContract>(new RespondRenewCertificatePinContractLogic(
                new RespondCertificatePinContract { Id = id, Pin = pin }));
    }

    public object respondRenewExternal(string id)
    {
        Debug.Log.Debug($"RespondRenewExternal with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RespondRenewExternalContractLogic(new RespondGenericContract
                { Id = id }));
    }

    public object respondMfaCode(string id, string pin)
    {
        Debug.Log.Debug($"RespondMfaCode with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondMfaContract>(new RespondMfaContractLogic(
                new RespondMfaContract { Id = id, Pin = pin }));
    }

    public object respondMfaFido2(string id)
    {
        Debug.Log.Debug($"RespondMfaFido2 with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RespondMfaFido2ContractLogic(
                new RespondGenericContract { Id = id }));
    }

    public object respondMfaFido2Pin(string id, string pin)
    {
        Debug.Log.Debug($"RespondMfaFido2Pin with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondMfaContract>(new RespondMfaFido2PinContractLogic(new RespondMfaContract
                { Id = id, Pin = pin }));
    }

    /// <summary>
    /// Uses UserActionContract rather than RespondGenericContract for the push answer.
    /// </summary>
    public object respondMfaPush(string id)
    {
        Debug.Log.Debug($"RespondMfaPush with id: {id}");
        return _incomingContractLogic
            .ContractResponse<UserActionContract>(new RespondMfaPushContractLogic(new UserActionContract { Id = id }));
    }

    public object respondEnterPassword(string id, string password)
    {
        Debug.Log.Debug($"respondEnterPassword with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondCredentialsContract>(new RespondEnterPasswordContractLogic(
                new RespondCredentialsContract { Id = id, Password = password }));
    }

    /// <summary>
    /// Two overloads share this name: the id-only one goes to
    /// RespondEnterPasswordCertificateContractLogic, and the one with a pin goes to
    /// RespondEnterPasswordCertificatePinContractLogic.
    /// </summary>
    public object respondEnterPasswordCertificate(string id)
    {
        Debug.Log.Debug($"respondEnterPasswordCertificate with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RespondEnterPasswordCertificateContractLogic(
                new RespondGenericContract { Id = id }));
    }

    public object respondEnterPasswordCertificate(string id, string pin)
    {
        Debug.Log.Debug($"respondEnterPasswordCertificate with id: {id}");
        return _incomingContractLogic
            .ContractResponse<RespondCertificatePinContract>(new RespondEnterPasswordCertificatePinContractLogic(
                new RespondCertificatePinContract { Id = id, Pin = pin }));
    }

    public object respondEnterPasswordExternal(string id)
    {
        Debug.Log.Debug($"respondEnterPasswordExternal with id:" + id);
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RespondEnterPasswordExternalContractLogic(
                new RespondGenericContract { Id = id }));
    }

    /// <summary>
    /// One of three respond-style calls, with respondProfileConfigurationUpdate and
    /// triggerUserActionBack, that run the main-connection guard.
    /// </summary>
    public object respondClientUpdate(string id)
    {
        Debug.Log.Debug($"respondClientUpdate with id: {id}");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RespondClientUpdateContractLogic(new RespondGenericContract
                { Id = id }));
    }

    public object respondProfileConfigurationUpdate(string id)
    {
        Debug.Log.Debug($"respondProfileConfigurationUpdate");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RespondProfileConfigurationUpdateContractLogic(
                new RespondGenericContract { Id = id }));
    }

    /// <summary>
    /// Logs under the text respondUserActionBack and, like respondClientUpdate, admits only main or
    /// web connections.
    /// </summary>
    public object triggerUserActionBack(string id)
    {
        Debug.Log.Debug($"respondUserActionBack");
        OnlyAllowMainConnection();
        return _incomingContractLogic
            .ContractResponse<RespondGenericContract>(new RespondUserActionBackLogic(new RespondGenericContract
                { Id = id }));
    }

    /// <summary>
    /// No guard applies here; the id is passed on in AppTriggeredContract.
    /// </summary>
    public object appTriggered(string id)
    {
        Debug.Log.Debug($"appTriggered with id: {id}");
        return _incomingContractLogic
            .ContractResponse<AppTriggeredContract>(new AppTriggeredContractLogic(new AppTriggeredContract
                { Id = id }));
    }

    /// <summary>
    /// Unlike appTriggered, id may be null here, and the null is passed on in the contract.
    /// </summary>
    public object appCancelled(string? id = null)
    {
        Debug.Log.Debug($"respondAppCancelled with id: {id}");
        return _incomingContractLogic
            .ContractResponse<AppCancelledContract>(new AppCancelledContractLogic(new AppCancelledContract
                { Id = id }));
    }

    /// <summary>
    /// Bypasses contract logic and returns the string from StatusProvider.SaveLogs as it is, which
    /// may be null.
    /// </summary>
    public string? saveLogs(string? a = null)
    {
        Debug.Log.Debug("saveLogs");
        return _statusProvider.SaveLogs();
    }

    public object getEntitlements(string? a = null)
    {
        Debug.Log.Debug($"getEntitlements");
        return _incomingContractLogic
            .ContractResponse<EmptyContract>(new GetEntitlementsContractLogic(new EmptyContract { }));
    }

    /// <summary>
    /// Browser and host go into the contract but are left out of the debug line. No guard applies.
    /// </summary>
    public object systemInformation(string locale, string os, string deviceId, BrowserInformation browser, string host)
    {
        Debug.Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
        return _incomingContractLogic
            .ContractResponse<SetSystemInformationContract>(new SetSystemInformationContractLogic(
                new SetSystemInformationContract
                    { Locale = locale, Os = os, DeviceId = deviceId, Browser = browser, Host = host }));
    }

    /// <summary>
    /// This call and the two after it act on StatusProvider directly and have no guard, so any
    /// connection can make them.
    /// </summary>
    public void portalBannerShown()
    {
        Debug.Log.Debug("Portal introduction banner has been shown");
        _statusProvider.PortalIntroductionShown();
    }

    /// <summary>
    /// Always passes true; no call in this class passes false to SetNoIntroMessage.
    /// </summary>
    public void setNoIntroMessage()
    {
        Debug.Log.Debug("setNoIntroMessage received");
        _statusProvider.SetNoIntroMessage(true);
    }

    /// <summary>
    /// Logs a warning on every call before the reload runs.
    /// </summary>
    public void reloadWebProfiles()
    {
        Debug.Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        _statusProvider.ReloadWebProfiles();
    }

    /// <summary>
    /// Returns at once for non-web connections. On a web connection it throws
    /// RemoteInvocationException, which StreamJsonRpc reports to the caller as an error with the
    /// message Not allowed, code -10 and no data.
    /// </summary>
    private void NotAllowedOnWeb()
    {
        if (!_isWebConnection) return;
        Debug.Log.Warn("Web Client attempted an API that is not allowed.");
        throw new RemoteInvocationException("Not allowed", -10, (object?)null);
    }

    /// <summary>
    /// Passes when either flag is set, so web connections count as main for this check, and only a
    /// connection with both flags false is rejected, with the same -10 code. For example, main
    /// false and web false throws, while main false and web true returns.
    /// </summary>
    private void OnlyAllowMainConnection()
    {
        if (_isMainConnection || _isWebConnection) return;
        Debug.Log.Warn("API requires main connection");
        throw new RemoteInvocationException("API can only be called from main connection",
            -10, (object?)null);
    }
}
