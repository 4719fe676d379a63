/*
 * Settings contract whose serialized members carry explicit JSON names. Many members have default
 * bodies that return false or null and setters that discard the value. So an implementation must
 * supply only TimeoutSettings, ControllerUrl, ScriptsPath, AutoStart, AutoSaml,
 * HasPendingVersionUpdate, HasUserApproval, Profile, ProfilesControlledByAdminCollectives and
 * Wipe. Default bodies are reached only through the interface unless the class declares its own
 * member.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Interfaces;

public interface ISettingsManager
{
    [JsonPropertyName("IsWeb")]
    bool IsWeb => false;

    [JsonPropertyName("IsService")]
    bool IsService => false;

    [JsonPropertyName("DefaultRememberMe")]
    bool DefaultRememberMe => false;

    [JsonPropertyName("DefaultProfiles")]
    List<string> DefaultProfiles { get => null; set {} }

    [JsonPropertyName("KeepCredentials")]
    bool KeepCredentials { get => false; set {} }

    [JsonPropertyName("PinCaching")]
    bool PinCaching { get => false; set {} }
    
    [JsonPropertyName("TimeoutSettings")]
    TimeoutSettings TimeoutSettings { get; }

    [JsonPropertyName("ControllerUrl")]
    Uri ControllerUrl { get; set; }

    [JsonPropertyName("ScriptsPath")]
    string ScriptsPath { get; }

    /// <summary>
    /// This member carries no JsonPropertyName, unlike most of its neighbours, so a serializer uses
    /// its own naming for it.
    /// </summary>
    bool AreScriptsDisabled => false;

    [JsonPropertyName("AutoStart")]
    bool AutoStart { get; set; }

    [JsonPropertyName("AutoSaml")]
    bool AutoSaml { get; set; }

    [JsonPropertyName("HasPendingVersionUpdate")]
    bool HasPendingVersionUpdate { get; set; }

    [JsonPropertyName("HasUserApproval")]
    bool HasUserApproval { get; set; }

    [JsonPropertyName("Profile")]
    string Profile { get; set; }

    /// <summary>
    /// By default no preferred certificate name is set.
    /// </summary>
    string PreferredAuthenticationCertificateName => null;

    [JsonPropertyName("ProfilesControlledByAdminCollectives")]
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    [JsonPropertyName("ManagedAppConfig")]
    string ManagedAppConfig { get => null; set {} }

    /// <summary>
    /// Unless overridden, this reads as null and drops writes, like ManagedAppConfig.
    /// </summary>
    [JsonPropertyName("UiControllerSettings")]
    UiControllerSettingsContract UiControllerSettings { get => null; set {} }

    bool NoIntroMessage {get => false; set {} }

    bool ProtectionProfileMode => false;

    void Wipe();
}
