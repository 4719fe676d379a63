using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Adds, selects and removes profiles, and applies the profile configurations Controllers push
/// (kept as a JSON file, by Controller host). The sessions follow through the session queues.
/// </summary>
public class SetupLogic(Setup setup, SessionCollection sessionCollection, ISettingsManager settingsManager, string configurationsFilePath)
{
    public event System.Action OnSetupUpdated;

    /// <summary>
    /// Adds the profile of a link, or finds the one it already names, and selects it. Throws
    /// FormatException for a link that is not a profile link.
    /// </summary>
    public Profile AddProfile(string link, string? configuredBy = null)
    {
        var profile = new Profile(Guid.NewGuid().ToString("N")[..12], link) { ConfiguredBy = configuredBy };
        var existing = setup.Profiles.Find(known => known.Link == link || (known.ControllerUrl.Url.Host == profile.ControllerUrl.Url.Host &&
                                                                            known.IdentityProviderName == profile.IdentityProviderName && known.Name == profile.Name));
        if (existing != null)
        {
            Log.Info($"The link names the existing {existing.ToLogString()}.");
            return existing;
        }

        Log.Info($"Adding {profile.ToLogString()}.");
        setup.Profiles.Add(profile);
        setup.Save();
        sessionCollection.QueueSessionAddition(profile);
        OnSetupUpdated?.Invoke();
        return profile;
    }

    public Task SetProfileAsync(string id)
    {
        var profile = setup.Profiles.Find(known => known.Id == id);
        if (profile == null)
        {
            Log.Warn($"No profile '{id}' to select.");
            return Task.CompletedTask;
        }

        settingsManager.Profile = id;
        sessionCollection.QueueSessionSelection(profile);
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public Task RemoveProfileAsync(Profile profile)
    {
        Log.Info($"Removing {profile.ToLogString()}.");
        setup.Profiles.Remove(profile);
        setup.Save();
        if (settingsManager.Profile == profile.Id)
        {
            settingsManager.Profile = null;
        }

        if (sessionCollection.TryGetSessionLogic(profile, out var sessionLogic))
        {
            sessionCollection.QueueSessionRemoval(sessionLogic);
        }

        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Selects a profile again when the current session's profile is gone.
    /// </summary>
    public Task RefreshSelectedProfileAsync()
    {
        var current = sessionCollection.CurrentSessionLogic?.Profile;
        if (current != null && !setup.Profiles.Contains(current))
        {
            sessionCollection.QueueSessionSelection(sessionCollection.GetFirstPrioritizedProfile(current));
        }

        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the profiles from disk again, adding sessions for new ones and removing those of
    /// profiles that are gone.
    /// </summary>
    public Task ReloadProfilesForWebAsync()
    {
        var before = setup.Profiles.ToList();
        setup.Load();
        foreach (var profile in setup.Profiles.Where(profile => before.All(old => old.Id != profile.Id)))
        {
            sessionCollection.QueueSessionAddition(profile);
        }

        foreach (var sessionLogic in sessionCollection.SessionLogics.Where(session => setup.Profiles.All(profile => profile.Id != session.Profile.Id)).ToList())
        {
            sessionCollection.QueueSessionRemoval(sessionLogic);
        }

        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stores a Controller's profile configuration. Returns true when it changes the profiles and
    /// waits for the user; applied directly, or without a change, it returns false.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
        bool applyProfilesDirectly)
    {
        var configurations = LoadConfigurations();
        configurations[configuringCollectiveIdentifier.ControllerHost] = profileSettings;
        File.WriteAllText(configurationsFilePath, configurations.ToJson(Serializer.IndentedJson));
        if (!Changes(configuringCollectiveIdentifier.ControllerHost, profileSettings))
        {
            return false;
        }

        if (applyProfilesDirectly)
        {
            Apply(configuringCollectiveIdentifier.ControllerHost, profileSettings);
            return false;
        }

        return true;
    }

    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        foreach (var (controllerHost, profileSettings) in LoadConfigurations())
        {
            if (Changes(controllerHost, profileSettings))
            {
                Apply(controllerHost, profileSettings);
            }
        }

        return Task.CompletedTask;
    }

    private Dictionary<string, ProfileSettingsContract> LoadConfigurations()
    {
        return File.Exists(configurationsFilePath)
            ? Serializer.ToObject<Dictionary<string, ProfileSettingsContract>>(File.ReadAllText(configurationsFilePath)) ?? []
            : [];
    }

    private bool Changes(string controllerHost, ProfileSettingsContract profileSettings)
    {
        var configured = setup.Profiles.Where(profile => profile.ConfiguredBy == controllerHost).Select(profile => profile.Link).ToHashSet();
        var links = profileSettings.Profiles ?? [];
        return links.Any(link => setup.Profiles.All(profile => profile.Link != link)) ||
               (profileSettings.ControlledByAdmin && configured.Any(link => !links.Contains(link)));
    }

    /// <summary>
    /// Adds the configured profiles; a configuration controlled by the admin also removes the
    /// profiles it added before and no longer names.
    /// </summary>
    private void Apply(string controllerHost, ProfileSettingsContract profileSettings)
    {
        Log.Info($"Applying the profile configuration of '{controllerHost}'.");
        var links = profileSettings.Profiles ?? [];
        foreach (var link in links.Where(link => setup.Profiles.All(profile => profile.Link != link)))
        {
            try
            {
                AddProfile(link, controllerHost);
            }
            catch (FormatException e)
            {
                Log.Warn($"Configured profile link is not valid: {e.Message}");
            }
        }

        if (profileSettings.ControlledByAdmin)
        {
            foreach (var profile in setup.Profiles.Where(profile => profile.ConfiguredBy == controllerHost && !links.Contains(profile.Link)).ToList())
            {
                RemoveProfileAsync(profile);
            }
        }

        OnSetupUpdated?.Invoke();
    }
}
