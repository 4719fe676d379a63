using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Collects the apps each site's Gateway announces; Version grows with every change.
/// </summary>
public class ClientAppSource
{
    private readonly Dictionary<string, Dictionary<string, AppContract>> _appsBySite = [];

    public int Version { get; private set; }

    public void Update(string siteId, Dictionary<string, AppContract> apps)
    {
        lock (_appsBySite)
        {
            _appsBySite[siteId] = apps ?? [];
            Version++;
        }
    }

    /// <summary>
    /// Drops the apps of sites that are not among the given ones.
    /// </summary>
    public void RetainSites(IEnumerable<string> siteIds)
    {
        lock (_appsBySite)
        {
            foreach (var siteId in _appsBySite.Keys.Except(siteIds).ToList())
            {
                _appsBySite.Remove(siteId);
                Version++;
            }
        }
    }

    public Dictionary<string, AppContract> GetApps()
    {
        lock (_appsBySite)
        {
            return _appsBySite.Values.SelectMany(apps => apps).GroupBy(app => app.Key).ToDictionary(group => group.Key, group => group.First().Value);
        }
    }
}
