/*
 * Holds, read-only, what a successful authentication returned. Null lists become empty ones.
 * WithClaimsToken builds a copy that differs only in its claims token.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What a successful authentication at the Controller returned.
/// </summary>
public class AuthenticationData(
    ClaimsToken claimsToken,
    List<OnDemandClaimContract> onDemandClaims,
    List<DeviceScriptChecksumContract> deviceScriptChecksums,
    string onBoardingCookie,
    List<string> dnsServers,
    List<string> dnsSearchDomains,
    bool blockLocalDnsRequests,
    bool enforceWindowsNetworkProfileAsDomain,
    PasswordWarningContract passwordWarning,
    int inactivityTimeoutMinutes,
    bool networkInactivityTimeoutEnabled)
{
    /// <summary>
    /// Not checked for null. WithClaimsToken is how a newer token replaces it while every other
    /// value is kept.
    /// </summary>
    public ClaimsToken ClaimsToken { get; } = claimsToken;
    /// <summary>
    /// A null in any of the four list parameters becomes a fresh empty list, so readers need no
    /// null check. A copy made by WithClaimsToken gets the same list objects, so a change to a list
    /// shows in both instances.
    /// </summary>
    public List<OnDemandClaimContract> OnDemandClaims { get; } = onDemandClaims ?? [];
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; } = deviceScriptChecksums ?? [];
    /// <summary>
    /// OnBoardingCookie and PasswordWarning are kept as given, null included.
    /// </summary>
    public string OnBoardingCookie { get; } = onBoardingCookie;
    public List<string> DnsServers { get; } = dnsServers ?? [];
    public List<string> DnsSearchDomains { get; } = dnsSearchDomains ?? [];
    public bool BlockLocalDnsRequests { get; } = blockLocalDnsRequests;
    public bool EnforceWindowsNetworkProfileAsDomain { get; } = enforceWindowsNetworkProfileAsDomain;
    public PasswordWarningContract PasswordWarning { get; } = passwordWarning;
    /// <summary>
    /// Taken as given, with no range check; zero or a negative number passes through unchanged.
    /// </summary>
    public int InactivityTimeoutMinutes { get; } = inactivityTimeoutMinutes;
    public bool NetworkInactivityTimeoutEnabled { get; } = networkInactivityTimeoutEnabled;

    /// <summary>
    /// The same authentication with a newer claims token.
    /// </summary>
    public AuthenticationData WithClaimsToken(ClaimsToken newClaimsToken) => new(newClaimsToken, OnDemandClaims,
        DeviceScriptChecksums, OnBoardingCookie, DnsServers, DnsSearchDomains, BlockLocalDnsRequests,
        EnforceWindowsNetworkProfileAsDomain, PasswordWarning, InactivityTimeoutMinutes, NetworkInactivityTimeoutEnabled);
}
