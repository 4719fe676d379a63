/*
 * Turns claims tokens, entitlement tokens and site lists into one SessionDetails object, and
 * raises OnSessionDetailsUpdated after each change. A site list is compared with the last accepted
 * one by a signature string, so an unchanged list raises nothing. The unreachable-sites event
 * fires only while at least one site is connected and the set of down or disconnected sites
 * differs from the last one reported. Suspend and CleanUp clear the signatures so the next site
 * list is taken as new.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Keeps the session details up to date from the tokens and sites, and tells when they change
/// and when the set of unreachable sites changes.
/// </summary>
public class SessionDetailsHandler
{
    private List<SiteEntitlements> _entitlements = [];
    private string _sitesSignature = "";
    private string _unreachableSignature = "";

    public event System.Action OnSessionDetailsUpdated;
    public event System.Action OnWebStatusUpdated;

    /// <summary>
    /// Raised with the reachable (fallback) sites and the unreachable ones.
    /// </summary>
    public event Action<List<string>, List<string>> OnSitesUnreachableUpdated;

    public SessionDetails SessionDetails { get; private set; } = new();

    public void OnNewClaimsToken(AuthenticationData authenticationData)
    {
        // A null authenticationData clears the user and the expiry; any new token also clears the
        // expired flag.
        var info = authenticationData?.ClaimsToken.Info;
        SessionDetails.Username = info?.Username;
        SessionDetails.ClaimsTokenExpiration = info?.ExpirationTime;
        SessionDetails.ClaimsTokenExpired = false;
        Updated();
    }

    public void OnClaimsTokenExpired()
    {
        SessionDetails.ClaimsTokenExpired = true;
        Updated();
    }

    public void OnNewEntitlementTokens(AuthorizationData authorizationData)
    {
        _entitlements = authorizationData?.SiteEntitlements ?? [];
        // Example: two sites with 3 and 2 entitlements give a count of 5.
        SessionDetails.EntitlementCount = _entitlements.Sum(site => site.Entitlements.Count);
        Updated();
        // The web status is told only on entitlement changes and on cleanup.
        OnWebStatusUpdated?.Invoke();
    }

    public void UpdateSites(List<Site>? sites)
    {
        sites ??= [];
        // Example: site "A", connected through gateway g1 with 4 entitlements, gives
        // "A:connected:g1:4". A change in any of these fields, or in the order of the sites, makes
        // the list new.
        var signature = string.Join(";", sites.Select(site => $"{site.Name}:{site.Status}:{site.GatewayId}:{site.EntitlementCount}"));
        if (signature == _sitesSignature)
        {
            return;
        }

        _sitesSignature = signature;
        SessionDetails.Sites = sites;
        Updated();

        var reachable = sites.Where(site => site.Status == "connected").Select(site => site.Name).ToList();
        var unreachable = sites.Where(site => site.Status is "down" or "disconnected").Select(site => site.Name).ToList();
        var unreachableSignature = string.Join(";", unreachable);
        // With no connected site there is no fallback, so the unreachable set is neither reported
        // nor remembered. It is reported once a site connects.
        if (reachable.Count > 0 && unreachableSignature != _unreachableSignature)
        {
            _unreachableSignature = unreachableSignature;
            OnSitesUnreachableUpdated?.Invoke(reachable, unreachable);
        }
    }

    /// <summary>
    /// The entitlements of each site, as getEntitlements answers them.
    /// </summary>
    public object GetEntitlementsContracts()
    {
        return _entitlements.Select(site => new
        {
            site = site.SiteName,
            entitlements = site.Entitlements.Select(entitlement => new { name = entitlement.Name, host = entitlement.Host, policyNames = entitlement.PolicyNames })
        }).ToList();
    }

    /// <summary>
    /// The sites are taken down while suspended.
    /// </summary>
    public void Suspend(bool byPolicy)
    {
        SessionDetails.SuspendedByPolicy = byPolicy;
        // Clearing the signature here makes the next UpdateSites accepted, even when it matches
        // the list from before the suspend.
        SessionDetails.Sites.ForEach(site => site.Status = "disconnected");
        _sitesSignature = "";
        Updated();
    }

    public void Resume()
    {
        SessionDetails.SuspendedByPolicy = false;
        Updated();
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        Updated();
    }

    /// <summary>
    /// Forgets the signed-out user; whether the banner was shown is kept.
    /// </summary>
    public void CleanUp()
    {
        // A new object replaces the old one, so code still holding the former SessionDetails keeps
        // its old values.
        SessionDetails = new SessionDetails { PortalBannerShown = SessionDetails.PortalBannerShown };
        _entitlements = [];
        _sitesSignature = "";
        _unreachableSignature = "";
        Updated();
        OnWebStatusUpdated?.Invoke();
    }

    private void Updated() => OnSessionDetailsUpdated?.Invoke();
}
