/*
 * Keeps the site states the VPN device last reported, guarded by one lock, and hands out copies
 * rather than the stored objects. UpdateSites replaces every state at once, and UpdateSiteConfig
 * raises ConfigVersion. Both set a changed flag, which GetSitesOnChange reports and clears,
 * returning only the sites that are up.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// The site states the VPN device reports, shared by the VPN driver and the sites logic.
    /// ConfigVersion grows when the sites must be deployed again.
    /// </summary>
    public class SiteStatusProvider : ISiteStatusProvider, IDisposable
    {
        /// <summary>
        /// Compared ordinally and case-sensitively, so only a status of exactly "up" counts as
        /// linkable.
        /// </summary>
        private const string Up = "up";

        private readonly object _lock = new();
        private Sites _sites = new();
        /// <summary>
        /// Cleared only in GetSitesOnChange, so each change is reported once, to whichever caller
        /// reads first.
        /// </summary>
        private bool _changed;

        public bool Suspended { get; set; }

        public int ConfigVersion { get; private set; }

        public void UpdateSiteConfig()
        {
            lock (_lock)
            {
                // For example, two calls before a read raise the version from 0 to 2 but report
                // one change.
                ConfigVersion++;
                _changed = true;
            }
        }

        public void UpdateSites(Sites sites)
        {
            lock (_lock)
            {
                _sites = Copy(sites, _ => true);
                _changed = true;
            }
        }

        public Sites GetSites()
        {
            lock (_lock)
            {
                return Copy(_sites, _ => true);
            }
        }

        /// <summary>
        /// The sites whose control channel is up; true when anything changed since the last call.
        /// </summary>
        public bool GetSitesOnChange(out Sites linkableSites)
        {
            lock (_lock)
            {
                linkableSites = Copy(_sites, status => status.Status == Up);
                var changed = _changed;
                _changed = false;
                return changed;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Only the sites are emptied; ConfigVersion and the changed flag stay as they
                // were.
                _sites = new Sites();
            }
        }

        private static Sites Copy(Sites sites, Func<SiteStatus, bool> filter)
        {
            var copy = new Sites();
            // The source is locked too, because in UpdateSites it is the caller's own object.
            lock (sites)
            {
                foreach (var pair in sites.Statuses.Where(pair => filter(pair.Value)))
                {
                    // Each entry gets a new SiteStatus, so later edits to a copy don't reach the
                    // stored states.
                    copy.Statuses[pair.Key] = new SiteStatus
                    {
                        Status = pair.Value.Status, GatewayId = pair.Value.GatewayId, Host = pair.Value.Host,
                        Ip = pair.Value.Ip, VpnErrorCode = pair.Value.VpnErrorCode
                    };
                }
            }

            return copy;
        }
    }
}
