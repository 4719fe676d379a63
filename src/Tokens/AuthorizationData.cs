using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What an authorization at the Controller returned: the entitlement tokens of the user's sites
/// and the settings that come with them.
/// </summary>
public class AuthorizationData
{
    public ClaimsToken ClaimsToken { get; init; }
    public List<EntitlementToken> Tokens { get; init; } = [];
    public List<SiteEntitlements> SiteEntitlements { get; init; } = [];
    public ControllerDefinedClientSettings ClientSettings { get; init; }
    public ProfileSettingsContract ProfileSettings { get; init; }
    public List<object> RingfenceRules { get; init; }
    public string MessageOfTheDay { get; init; }
    public string HelpUrl { get; init; }
    public string ClientUpdateUrl { get; init; }
    public bool ForceClientUpdate { get; init; }
    public string ProxyAutoConfigUrl { get; init; }
    public bool ProxyAutoConfigPersist { get; init; }
    public string TrustedNetworkCheckDnsSuffix { get; init; }
}
