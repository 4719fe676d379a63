/*
 * A site's name with its entitlements; the log string reads like: Site 'A': 2 entitlement(s) [x,
 * y].
 */
namespace Shared.Client.Tokens;

public class SiteEntitlements
{
    public string SiteName { get; init; }
    public List<Entitlement> Entitlements { get; init; } = [];

    public string ToEntitlementLogString() => $"Site '{SiteName}': {Entitlements.Count} entitlement(s) [{string.Join(", ", Entitlements.Select(e => e.Name))}]";
}
