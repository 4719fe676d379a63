/*
 * What the Controller returns on authentication. It holds the claims token, on-demand claims,
 * device script checksums, an on-boarding cookie, DNS servers and search domains with DNS flags, a
 * password warning, and the inactivity time-out settings. Its lists start empty.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class AuthenticationResponseContract
{
    public string ClaimsToken { get; set; }
    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = [];
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = [];
    public string OnBoardingCookie { get; set; }
    public List<string> DnsServers { get; set; } = [];
    public List<string> DnsSearchDomains { get; set; } = [];
    public bool BlockLocalDnsRequests { get; set; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }
    public PasswordWarningContract PasswordWarning { get; set; }
    public int InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
}
