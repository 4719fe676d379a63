/*
 * Holds one gateway logic per site name, built from the site statuses, and reports how sites are
 * doing. SynchronizeSites rebuilds that set only when siteUpdate is true: it first disposes the
 * logics whose site is gone or now points at another gateway, then creates logics for sites that
 * have a gateway id but no logic yet. Every call then processes each logic with the current time.
 * GetSites and GetConnectedSites combine the authorization tokens, the status provider and each
 * logic's IsConnected to describe the entitled sites, and Dispose closes all the logics.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Base.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using static Shared.Client.Logic.Components.Session.SessionLogic;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Keeps one gateway logic for each site whose control channel is up, on the gateway the VPN
/// device connected to, and tells the UI how each entitled site is doing.
/// </summary>
public class SitesLogic(
    IGatewayLogicFactory gatewayLogicFactory,
    ClientAppSource clientAppSource,
    SiteStatusProvider siteStatusProvider,
    ITokenProvider tokenProvider,
    ICertificateProvider certificateProvider) : IDisposable
{
    /// <summary>
    /// Keyed by site id; a site has at most one gateway logic, named by the gateway its status
    /// pointed at when it was created.
    /// </summary>
    private readonly Dictionary<string, IGatewayLogic> _gatewayLogics = [];

    /// <summary>
    /// Working while any gateway logic reports NeedsUpdate; Idle otherwise, including when there
    /// are none.
    /// </summary>
    public LogicStatus Status => _gatewayLogics.Values.Any(gatewayLogic => gatewayLogic.NeedsUpdate) ? LogicStatus.Working : LogicStatus.Idle;

    public void SynchronizeSites(Types.Sites sites, bool siteUpdate, Time currentTime)
    {
        if (siteUpdate)
        {
            // The keys are copied first because entries are removed inside the loop.
            foreach (var siteId in _gatewayLogics.Keys.ToList())
            {
                // Example: site A held on gateway g1 whose status now names g2 is closed here and
                // opened again on g2 by the next loop in the same call.
                if (!sites.Statuses.TryGetValue(siteId, out var status) || status.GatewayId != _gatewayLogics[siteId].GatewayName)
                {
                    Log.Info($"Closing the gateway connection of site '{siteId}'.");
                    _gatewayLogics[siteId].Dispose();
                    _gatewayLogics.Remove(siteId);
                }
            }

            foreach (var (siteId, status) in sites.Statuses)
            {
                // Skips sites that already have a logic and sites whose tunnel has no gateway yet.
                if (_gatewayLogics.ContainsKey(siteId) || status.GatewayId == null)
                {
                    continue;
                }

                var gatewayLogic = gatewayLogicFactory.CreateGatewayLogic(siteId, status.GatewayId, $"{siteId}/{status.GatewayId}", clientAppSource);
                // When the factory returns null, the site stays without a logic and is tried again
                // on the next site update.
                if (gatewayLogic != null)
                {
                    _gatewayLogics[siteId] = gatewayLogic;
                }
            }
        }

        // Runs on every call, with or without a site update, so each gateway logic moves forward
        // every tick.
        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.Process(currentTime);
        }
    }

    /// <summary>
    /// The entitled sites with their state: "down" or "disconnected", "connecting" while the tunnel
    /// is open, and "connected" once its Gateway took the login. Null before any entitlement.
    /// </summary>
    public List<Site>? GetSites()
    {
        // No authorization data or no token list means nothing is entitled yet, so the result is
        // null rather than an empty list.
        var tokens = tokenProvider.AuthorizationData?.Tokens;
        if (tokens == null)
        {
            return null;
        }

        var statuses = siteStatusProvider.GetSites().Statuses;
        return tokens.Select(token =>
        {
            var site = SiteParser.CreateSite(token, Spa.SpaConfigWithMode.From(certificateProvider.GetSpa(token)));
            if (statuses.TryGetValue(site.Name, out var status))
            {
                // A site whose tunnel is open or whose control channel is ready is shown as
                // connecting, because only its gateway logic can mark it connected; other statuses
                // pass through unchanged.
                site.Status = status.Status is "connected" or "up" ? "connecting" : status.Status;
                site.GatewayId = status.GatewayId;
            }

            // Overrides any status from the provider, even disconnected, once this site's gateway
            // logic is connected.
            if (_gatewayLogics.TryGetValue(site.Name, out var gatewayLogic) && gatewayLogic.IsConnected)
            {
                site.Status = "connected";
            }

            return site;
        }).ToList();
    }

    public ConnectedSitesStatus GetConnectedSites()
    {
        // The entitled sites are counted from the tokens, not from the status map.
        var siteCount = tokenProvider.AuthorizationData?.Tokens.Count ?? 0;
        var connected = _gatewayLogics.Values.Count(gatewayLogic => gatewayLogic.IsConnected);
        if (connected == 0 || siteCount == 0)
        {
            return ConnectedSitesStatus.None;
        }

        // Example: 3 tokens and 2 connected logics give Partially, 3 of 3 give All, and zero of
        // either gives None.
        return connected >= siteCount ? ConnectedSitesStatus.All : ConnectedSitesStatus.Partially;
    }

    /// <summary>
    /// Tells the Gateways of the reachable sites which sites can't be reached.
    /// </summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        // Site ids that have no gateway logic are skipped; each logic found gets the same
        // unreachable list.
        foreach (var siteId in fallbackSites)
        {
            if (_gatewayLogics.TryGetValue(siteId, out var gatewayLogic))
            {
                gatewayLogic.NotifySitesUnreachableUpdated(unreachableSites);
            }
        }
    }

    public void Dispose()
    {
        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.Dispose();
        }

        // Clearing after disposing stops a later SynchronizeSites from finding the disposed
        // logics, so it creates new ones.
        _gatewayLogics.Clear();
    }
}
