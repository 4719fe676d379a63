/*
 * Turns the apps gathered in a ClientAppSource into the ActionCenter's shortcut store, and
 * launches the app whose id the ActionCenter reports as triggered. Process rebuilds the store only
 * when the source's Version differs from the one last shown, so calls with no change do nothing.
 * ParseEntitlementToken drops sites the entitlements no longer name, which raises Version so that
 * the next Process rebuilds. Dispose unhooks the trigger handler and empties the source.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Shows the apps the Gateways announce as shortcuts in the UI and launches the one the user
/// triggers.
/// </summary>
public class ClientAppLogic : IDisposable
{
    private readonly ClientAppSource _source;
    private readonly ActionCenter _actionCenter;
    /// <summary>
    /// Starts at 0 like the source's Version, so nothing is shown until the source first changes.
    /// </summary>
    private int _shownVersion;

    public ClientAppLogic(ClientAppSource source, ActionCenter actionCenter)
    {
        _source = source;
        _actionCenter = actionCenter;
        _actionCenter.OnAppTriggered += HandleAppTriggered;
    }

    public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
    {
        _source.RetainSites(siteEntitlements.Select(site => site.SiteName));
    }

    public void Process()
    {
        if (_source.Version == _shownVersion)
        {
            return;
        }

        _shownVersion = _source.Version;
        // A fresh store is built and assigned whole, rather than the shown one being edited in
        // place.
        var store = new AppShortcutStore();
        foreach (var app in _source.GetApps())
        {
            store[app.Key] = app.Value;
        }

        _actionCenter.AppShortcutStore = store;
    }

    private void HandleAppTriggered(string id)
    {
        // An id that is missing from the store currently shown is only logged.
        if (!_actionCenter.AppShortcutStore.TryGetValue(id, out var app))
        {
            Log.Warn($"Triggered app '{id}' is not known.");
            return;
        }

        _actionCenter.Launch(app.Url, app.Name);
    }

    public void Dispose()
    {
        _actionCenter.OnAppTriggered -= HandleAppTriggered;
        _source.RetainSites([]);
    }
}
