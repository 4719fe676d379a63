/*
 * Every setter goes through Change, which updates the in-memory Settings under a lock on the file
 * path and rewrites the whole file as indented JSON; getters read the in-memory copy without
 * locking. ClientType and TimeoutSettings have no setter here, so they come only from the file or
 * their defaults. Wipe returns everything to defaults and deletes the file.
 */
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Utility.Json;

namespace Shared.Client.App.Storage;

/// <summary>
/// The settings, kept as a JSON file in the data folder; every change is written at once.
/// </summary>
public class SettingsManager : ISettingsManager
{
    private class Settings
    {
        /// <summary>
        /// Stored and read by name, for example "Headless", rather than by number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ClientType ClientType { get; set; } = ClientType.Desktop;
        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public bool KeepCredentials { get; set; }
        public bool PinCaching { get; set; }
        public bool NoIntroMessage { get; set; }
        public bool HasPendingVersionUpdate { get; set; }
        public bool HasUserApproval { get; set; }
        public string? Profile { get; set; }
        public Uri? ControllerUrl { get; set; }
        public List<string> ProfilesControlledByAdminCollectives { get; set; } = [];
        public UiControllerSettingsContract? UiControllerSettings { get; set; }
        public TimeoutSettings TimeoutSettings { get; set; } = new();
    }

    private readonly string _filePath;
    private readonly string _scriptsPath;
    private Settings _settings;

    public SettingsManager(string filePath, string scriptsPath)
    {
        _filePath = filePath;
        _scriptsPath = scriptsPath;
        // A file holding JSON null falls back to the defaults.
        _settings = File.Exists(filePath) ? Serializer.ToObject<Settings>(File.ReadAllText(filePath)) ?? new() : new();
    }

    /// <summary>
    /// The kind of client this program runs as; the settings file may choose another than Desktop.
    /// </summary>
    public ClientType ClientType => _settings.ClientType;

    public bool AutoStart { get => _settings.AutoStart; set => Change(() => _settings.AutoStart = value); }
    public bool AutoSaml { get => _settings.AutoSaml; set => Change(() => _settings.AutoSaml = value); }
    public bool KeepCredentials { get => _settings.KeepCredentials; set => Change(() => _settings.KeepCredentials = value); }
    public bool PinCaching { get => _settings.PinCaching; set => Change(() => _settings.PinCaching = value); }
    public bool NoIntroMessage { get => _settings.NoIntroMessage; set => Change(() => _settings.NoIntroMessage = value); }
    public bool HasPendingVersionUpdate { get => _settings.HasPendingVersionUpdate; set => Change(() => _settings.HasPendingVersionUpdate = value); }
    public bool HasUserApproval { get => _settings.HasUserApproval; set => Change(() => _settings.HasUserApproval = value); }
    public string Profile { get => _settings.Profile; set => Change(() => _settings.Profile = value); }
    public Uri ControllerUrl { get => _settings.ControllerUrl; set => Change(() => _settings.ControllerUrl = value); }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settings.ProfilesControlledByAdminCollectives;
        // The list is copied, so later changes to the caller's list do not reach the settings;
        // null stores an empty list.
        set => Change(() => _settings.ProfilesControlledByAdminCollectives = value?.ToList() ?? []);
    }

    public UiControllerSettingsContract UiControllerSettings { get => _settings.UiControllerSettings; set => Change(() => _settings.UiControllerSettings = value); }

    /// <summary>
    /// Returned by reference, so changes to it stay in memory and reach the file only with the next
    /// Change.
    /// </summary>
    public TimeoutSettings TimeoutSettings => _settings.TimeoutSettings;

    /// <summary>
    /// Fixed at construction and not part of the JSON file; Wipe leaves that folder alone.
    /// </summary>
    public string ScriptsPath => _scriptsPath;

    public void Wipe()
    {
        lock (_filePath)
        {
            _settings = new Settings();
            File.Delete(_filePath);
        }
    }

    private void Change(System.Action change)
    {
        lock (_filePath)
        {
            change();
            // The file is rewritten on every set, even when the value is unchanged, and inside the
            // lock, so two writers cannot interleave their output.
            File.WriteAllText(_filePath, _settings.ToJson(Serializer.IndentedJson));
        }
    }
}
