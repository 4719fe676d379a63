/*
 * Holds the profiles in memory and stores them as a JSON list of records that hold the id, link,
 * CA fingerprint, remember-me flag and configuring host. Load rebuilds each Profile by parsing its
 * stored link, so the name, Controller URL and provider name come from the link and the other
 * fields come from the record. ClearRememberMe and MigrateProfilesCaFingerprints write back at
 * once through Save, which replaces the whole file with the profiles now in memory.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profiles, kept as a JSON file in the data folder; the settings name the selected one.
/// </summary>
public class Setup(ISettingsManager settingsManager, string filePath)
{
    /// <summary>
    /// The stored shape of a profile; IdentityProvider, AutoLoginRequested and Weight are not kept,
    /// so after Load they hold their defaults (Weight 1).
    /// </summary>
    private class ProfileRecord
    {
        public string Id { get; set; }
        public string Link { get; set; }
        public string CaFingerprint { get; set; }
        public bool RememberMe { get; set; }
        public string? ConfiguredBy { get; set; }
    }

    public List<Profile> Profiles { get; } = [];

    /// <summary>
    /// Falls back to the first profile when the settings name no id or an id no profile has; null
    /// only when there are no profiles.
    /// </summary>
    public Profile? SelectedProfile => Profiles.Find(profile => profile.Id == settingsManager.Profile) ?? Profiles.FirstOrDefault();

    public bool AreScriptsDisabled => settingsManager.AreScriptsDisabled;

    public void ClearRememberMe()
    {
        Profiles.ForEach(profile => profile.RememberMe = false);
        Save();
    }

    public void MigrateProfilesCaFingerprints(string oldThumbprint, string newThumbprint)
    {
        // Only profiles holding the old fingerprint change, yet Save runs even when none matched.
        foreach (var profile in Profiles.Where(profile => profile.CaFingerprint == oldThumbprint))
        {
            Log.Info($"Migrating the CA fingerprint of {profile.ToLogString()}.");
            profile.CaFingerprint = newThumbprint;
        }

        Save();
    }

    /// <summary>
    /// Reads the profiles from the file; a profile whose link no longer parses is left out.
    /// </summary>
    public void Load()
    {
        Profiles.Clear();
        if (!File.Exists(filePath))
        {
            return;
        }

        // When deserialization returns null the loop sees an empty list and Profiles stays empty.
        foreach (var record in Serializer.ToObject<List<ProfileRecord>>(File.ReadAllText(filePath)) ?? [])
        {
            try
            {
                // A record without a fingerprint gets an empty string, so CaFingerprint is not
                // null after Load.
                Profiles.Add(new Profile(record.Id, record.Link)
                {
                    CaFingerprint = record.CaFingerprint ?? "",
                    RememberMe = record.RememberMe,
                    ConfiguredBy = record.ConfiguredBy
                });
            }
            catch (FormatException e)
            {
                Log.Warn($"Stored profile '{record.Id}' is not valid: {e.Message}");
            }
        }
    }

    public void Save()
    {
        var records = Profiles.Select(profile => new ProfileRecord
        {
            Id = profile.Id, Link = profile.Link, CaFingerprint = profile.CaFingerprint, RememberMe = profile.RememberMe,
            ConfiguredBy = profile.ConfiguredBy
        });
        // Writes only the profiles now in memory and replaces the whole file.
        File.WriteAllText(filePath, records.ToJson(Serializer.IndentedJson));
    }
}
