/*
 * Builds the model sent to the UI as a snapshot of a StatusProvider, copied into plain objects
 * whose JSON names are fixed by JsonPropertyName. From reads settings, session details, profiles,
 * pending consumer actions, Controller-defined settings, the help URL and shortcuts in one pass,
 * and it materializes every list. Each pending action goes through CreateActionContract, which
 * fills the shared members by casting and adds a Details dictionary chosen by the action's type.
 * LoginActionType supplies the type string for actions that are not UserActions.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The state the UI shows, as the status provider has it.
/// </summary>
public class SetModelContract
{
    /// <summary>
    /// Holds the status's ToString text lower-cased with the invariant culture, so a status
    /// printing as "Connected" is sent as "connected".
    /// </summary>
    [JsonPropertyName("connectionStatus")] public string ConnectionStatus { get; set; }
    [JsonPropertyName("suspended")] public bool Suspended { get; set; }
    /// <summary>
    /// Holds the id of the selected profile, or null when none is selected.
    /// </summary>
    [JsonPropertyName("selectedProfile")] public string? SelectedProfile { get; set; }
    [JsonPropertyName("profileSelectionOngoing")] public bool ProfileSelectionOngoing { get; set; }
    /// <summary>
    /// The list and dictionary members start empty, so a model built without From still serializes
    /// them as [] or {} rather than null.
    /// </summary>
    [JsonPropertyName("profiles")] public List<ProfileContract> Profiles { get; set; } = [];
    [JsonPropertyName("actions")] public List<ActionContract> Actions { get; set; } = [];
    /// <summary>
    /// Settings, ClientSettings and Session have no default value; From sets each of them.
    /// </summary>
    [JsonPropertyName("settings")] public SettingsContract Settings { get; set; }
    [JsonPropertyName("clientSettings")] public UiControllerSettingsContract ClientSettings { get; set; }
    [JsonPropertyName("helpUrl")] public string? HelpUrl { get; set; }
    [JsonPropertyName("session")] public SessionContract Session { get; set; }
    [JsonPropertyName("shortcuts")] public Dictionary<string, AppContract> Shortcuts { get; set; } = [];

    /// <summary>
    /// One entry per configured profile; Controller holds only the host part of the profile's
    /// Controller URL, not the full address.
    /// </summary>
    public class ProfileContract
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("controller")] public string Controller { get; set; }
        [JsonPropertyName("identityProvider")] public string IdentityProvider { get; set; }
        [JsonPropertyName("configuredBy")] public string? ConfiguredBy { get; set; }
    }

    /// <summary>
    /// A pending action; the members a kind of action has no use for are left out.
    /// </summary>
    public class ActionContract
    {
        /// <summary>
        /// Id and Type are always written; for actions that are not UserActions, they come from the
        /// runtime type name and from LoginActionType.
        /// </summary>
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("type")] public string Type { get; set; }
        /// <summary>
        /// WhenWritingNull drops a member only when it is null, so an empty message string or a
        /// false flag is still written.
        /// </summary>
        [JsonPropertyName("message")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Message { get; set; }
        [JsonPropertyName("source")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Source { get; set; }
        [JsonPropertyName("error")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Error { get; set; }
        [JsonPropertyName("logoutError")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? LogoutError { get; set; }
        /// <summary>
        /// The flags are nullable, so actions of other kinds leave them null and omitted. A
        /// ProcessingAction whose Processing is false still sends false.
        /// </summary>
        [JsonPropertyName("processing")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Processing { get; set; }
        [JsonPropertyName("autoLoginOngoing")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? AutoLoginOngoing { get; set; }
        [JsonPropertyName("dismissable")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Dismissable { get; set; }
        /// <summary>
        /// Null, and so omitted, when the action has no group ids; From never sends an empty list.
        /// </summary>
        [JsonPropertyName("groupIds")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string>? GroupIds { get; set; }
        /// <summary>
        /// The ignore condition acts on the Details property itself, so a dictionary that holds
        /// null entries is still written with those nulls.
        /// </summary>
        [JsonPropertyName("details")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, object?>? Details { get; set; }
    }

    /// <summary>
    /// Copies the app-settings flags, with ClientType sent as its ToString text.
    /// </summary>
    public class SettingsContract
    {
        [JsonPropertyName("clientType")] public string ClientType { get; set; }
        [JsonPropertyName("autoStart")] public bool AutoStart { get; set; }
        [JsonPropertyName("autoSaml")] public bool AutoSaml { get; set; }
        [JsonPropertyName("keepCredentials")] public bool KeepCredentials { get; set; }
        [JsonPropertyName("pinCaching")] public bool PinCaching { get; set; }
        [JsonPropertyName("noIntroMessage")] public bool NoIntroMessage { get; set; }
        [JsonPropertyName("hasUserApproval")] public bool HasUserApproval { get; set; }
    }

    /// <summary>
    /// Holds the session details as they stood when the snapshot was taken; ClaimsTokenExpiration
    /// passes through as null when the details hold none.
    /// </summary>
    public class SessionContract
    {
        [JsonPropertyName("username")] public string? Username { get; set; }
        [JsonPropertyName("claimsTokenExpiration")] public DateTime? ClaimsTokenExpiration { get; set; }
        [JsonPropertyName("claimsTokenExpired")] public bool ClaimsTokenExpired { get; set; }
        [JsonPropertyName("entitlementCount")] public int EntitlementCount { get; set; }
        [JsonPropertyName("portalBannerShown")] public bool PortalBannerShown { get; set; }
        [JsonPropertyName("sites")] public List<SiteContract> Sites { get; set; } = [];
    }

    /// <summary>
    /// One site of the session with its own entitlement count, copied field by field.
    /// </summary>
    public class SiteContract
    {
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("shortName")] public string? ShortName { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; }
        [JsonPropertyName("entitlementCount")] public int EntitlementCount { get; set; }
    }

    /// <summary>
    /// Has no locking of its own; EmpowerOutgoingContractLogic calls it through the logic
    /// dispatcher, so all the reads happen on that thread.
    /// </summary>
    public static SetModelContract From(StatusProvider statusProvider)
    {
        // AppSettings and SessionDetails are read once and reused, so every field below comes from
        // the same two objects.
        var settings = statusProvider.AppSettings;
        var details = statusProvider.SessionDetailsHandler.SessionDetails;
        // Each Select ends in ToList, so the model owns finished lists instead of queries that
        // would read live state again during a later serialization off the logic thread. Shortcuts
        // likewise gets a new dictionary filled from the store's entries.
        return new SetModelContract
        {
            ConnectionStatus = statusProvider.ConnectionStatus.ToString().ToLowerInvariant(),
            Suspended = statusProvider.Suspended,
            SelectedProfile = settings.Setup.SelectedProfile?.Id,
            ProfileSelectionOngoing = statusProvider.ProfileSelectionOngoing,
            Profiles = settings.Setup.Profiles.Select(profile => new ProfileContract
            {
                Id = profile.Id, Name = profile.Name, Controller = profile.ControllerUrl.Url.Host,
                IdentityProvider = profile.IdentityProviderName, ConfiguredBy = profile.ConfiguredBy
            }).ToList(),
            Actions = statusProvider.GetPendingConsumerActions().Select(CreateActionContract).ToList(),
            Settings = new SettingsContract
            {
                ClientType = settings.ClientType.ToString(), AutoStart = settings.AutoStart, AutoSaml = settings.AutoSaml,
                KeepCredentials = settings.KeepCredentials, PinCaching = settings.PinCaching,
                NoIntroMessage = settings.NoIntroMessage, HasUserApproval = settings.HasUserApproval
            },
            ClientSettings = UiControllerSettingsContract.FromControllerSettings(statusProvider.ClientSettings),
            HelpUrl = statusProvider.HelpUrl,
            Session = new SessionContract
            {
                Username = details.Username, ClaimsTokenExpiration = details.ClaimsTokenExpiration,
                ClaimsTokenExpired = details.ClaimsTokenExpired, EntitlementCount = details.EntitlementCount,
                PortalBannerShown = details.PortalBannerShown,
                Sites = details.Sites.Select(site => new SiteContract
                {
                    Name = site.Name, ShortName = site.ShortName, Description = site.Description, Status = site.Status,
                    EntitlementCount = site.EntitlementCount
                }).ToList()
            },
            Shortcuts = new Dictionary<string, AppContract>(statusProvider.AppShortcutStore)
        };
    }

    /// <summary>
    /// Casts once to Action and once to UserAction; either may fail, and each dependent member then
    /// falls back or stays null. An action that is not a UserAction takes its type name as Id and
    /// gets Type from LoginActionType. For example, a bare CertificateLoginAction gives Id
    /// "CertificateLoginAction" and Type "loginCertificate".
    /// </summary>
    private static ActionContract CreateActionContract(IAction action)
    {
        var baseAction = action as Logic.Components.Action;
        var userAction = action as UserAction;
        // The Details switch tries its arms top to bottom and the first type match wins, so an
        // action matching two arms through inheritance gets only the earlier arm's keys. An
        // unlisted type gets null and no details member, and a null certificate list gives a null
        // "certificates" entry.
        var contract = new ActionContract
        {
            Id = userAction?.Id ?? action.GetType().Name,
            Type = userAction?.Type ?? LoginActionType(action),
            Message = userAction?.Message,
            Source = userAction?.Source,
            Error = baseAction?.ErrorMessage?.Message,
            LogoutError = baseAction?.LogoutErrorMessage?.Message,
            Processing = (action as ProcessingAction)?.Processing,
            AutoLoginOngoing = (action as AuthenticationLoginAction)?.AutoLoginOngoing,
            Dismissable = userAction?.Dismissable,
            GroupIds = action.GroupIds.Count > 0 ? action.GroupIds : null,
            Details = action switch
            {
                CredentialsLoginAction credentials => new() { ["username"] = credentials.Username, ["rememberMe"] = credentials.RememberMe },
                ExternalLoginAction external => new()
                {
                    ["username"] = external.Username, ["provider"] = external.Provider, ["loginInProgress"] = external.LoginInProgress
                },
                CertificateLoginAction certificate => new()
                {
                    ["certificates"] = certificate.Certificates?.Select(c => new { id = c.Id, subject = c.Subject }).ToList(),
                    ["selected"] = certificate.SelectedCertificate?.Id, ["showPinUi"] = certificate.ShowPinUi,
                    ["cancelPinUi"] = certificate.CancelPinUi, ["cleanPin"] = certificate.CleanPin, ["refresh"] = certificate.Refresh
                },
                OnBoardingOtpAction otp => new()
                {
                    ["message"] = otp.Message, ["secret"] = otp.Secret, ["barcode"] = otp.Barcode, ["otpAuthUrl"] = otp.OtpAuthUrl,
                    ["inputType"] = otp.InputType, ["push"] = otp.Push, ["fido2"] = otp.FIDO2, ["fido2PinRequired"] = otp.FIDO2PinRequired,
                    ["waitingPush"] = otp.WaitingPush, ["extraError"] = otp.ExtraErrorMessage?.Message
                },
                OtpAction otp => new()
                {
                    ["inputType"] = otp.InputType, ["secret"] = otp.Secret, ["barcode"] = otp.Barcode, ["otpUrl"] = otp.OtpUrl,
                    ["timeout"] = otp.Timeout, ["isRenewal"] = otp.IsRenewal, ["extraError"] = otp.ExtraErrorMessage?.Message
                },
                ReasonAction reason => new() { ["claimsSuffix"] = reason.ClaimsSuffix },
                PasswordExpirationAction expiration => new() { ["expirationTimestamp"] = expiration.ExpirationTimestamp },
                NewClientUpdateAction update => new()
                {
                    ["updateLink"] = update.UpdateLink, ["isDownloading"] = update.IsDownloading, ["isInformed"] = update.IsInformed
                },
                RenewUserAction renew => new() { ["name"] = renew.Name },
                EnterPasswordExternalAction external => new() { ["name"] = external.Name },
                _ => null
            }
        };
        return contract;
    }

    /// <summary>
    /// Consulted only for actions that are not UserActions: the four login kinds get fixed names,
    /// and any other type gets its class name, so a type Foo gives "Foo".
    /// </summary>
    private static string LoginActionType(IAction action) => action switch
    {
        CredentialsLoginAction => "loginCredentials",
        ExternalLoginAction => "loginExternal",
        CertificateLoginAction => "loginCertificate",
        OnBoardingOtpAction => "loginMfa",
        _ => action.GetType().Name
    };
}
