using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the UI shows about a session: the user, the sites and the banner and suspend flags.
/// </summary>
public class SessionDetails
{
    public string? Username { get; set; }
    public DateTime? ClaimsTokenExpiration { get; set; }
    public bool ClaimsTokenExpired { get; set; }
    public List<Site> Sites { get; set; } = [];
    public int EntitlementCount { get; set; }
    public bool SuspendedByPolicy { get; set; }
    public bool PortalBannerShown { get; set; }
}
