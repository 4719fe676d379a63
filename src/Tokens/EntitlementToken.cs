namespace Shared.Client.Tokens;

/// <summary>
/// An entitlement token for one site as issued by the Controller (Raw) and what it says.
/// </summary>
public class EntitlementToken(string raw, EntitlementTokenInfo tokenInfo, SiteInfo siteInfo, SiteEntitlements siteEntitlements)
{
    public string Raw { get; } = raw;
    public EntitlementTokenInfo TokenInfo { get; } = tokenInfo;
    public SiteInfo SiteInfo { get; } = siteInfo;
    public SiteEntitlements SiteEntitlements { get; } = siteEntitlements;
}
