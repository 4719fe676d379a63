/*
 * What the Controller returns on authorization. It holds entitlement tokens and a claims token,
 * client and profile settings, ringfence rules, a message and help link, the client update url and
 * whether it is forced, and proxy and trusted-network settings.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class AuthorizationResponseContract
{
    public List<string> EntitlementTokens { get; set; } = [];
    public string ClaimsToken { get; set; }
    public ControllerDefinedClientSettings ClientSettings { get; set; }
    public ProfileSettingsContract ProfileSettings { get; set; }
    public List<object> RingfenceRules { get; set; }
    public string MessageOfTheDay { get; set; }
    public string HelpUrl { get; set; }
    public string ClientUpdateUrl { get; set; }
    public bool ForceClientUpdate { get; set; }
    public string ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    public string TrustedNetworkCheckDnsSuffix { get; set; }
}
