/*
 * Checks how TokenProvider tracks the validity of the claims token and of the entitlement tokens.
 * It covers the validity seen by update handlers when new tokens are set, refusals that name a
 * token id, refresh requests, and expiration checked against a given time.
 */
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;

namespace Shared.Client.Tests.Logic;

public class TokenProviderTests
{
    /// <summary>
    /// The raw string gets a prefix so it differs from the TokenId the provider is queried with.
    /// </summary>
    private static ClaimsToken ClaimsToken(string id, DateTime expiration) =>
        new("token-" + id, new ClaimsTokenInfo { TokenId = id, Username = "alice", ExpirationTime = expiration });

    private static EntitlementToken EntitlementToken(string id, DateTime expiration) =>
        new("raw-" + id, new EntitlementTokenInfo { TokenId = id, ExpirationTime = expiration }, new SiteInfo { Name = "Lab" },
            new SiteEntitlements { SiteName = "Lab" });

    [Fact]
    public void NewTokensAreValidWhenTheirUpdateIsAnnounced()
    {
        // Both validities start as Expired, and each handler records the validity at the moment it
        // runs. Seeing Valid twice shows that setting a token updates its validity before the
        // event is raised.
        var provider = new TokenProvider { ClaimsTokenValidity = TokenValidity.Expired, EntitlementTokensValidity = TokenValidity.Expired };
        var seen = new List<TokenValidity>();
        provider.OnClaimsTokenUpdated += _ => seen.Add(provider.ClaimsTokenValidity);
        provider.OnEntitlementTokensUpdated += _ => seen.Add(provider.EntitlementTokensValidity);

        provider.ClaimsToken = ClaimsToken("c1", DateTime.Now.AddHours(1));
        provider.AuthorizationData = new AuthorizationData { Tokens = [EntitlementToken("e1", DateTime.Now.AddHours(1))] };

        Assert.Equal([TokenValidity.Valid, TokenValidity.Valid], seen);
        Assert.Equal("e1", provider.GetEntitlementToken("Lab")!.TokenInfo.TokenId);
    }

    [Fact]
    public void AGatewaysRefusalMarksOnlyTheTokenItNames()
    {
        var provider = new TokenProvider
        {
            ClaimsToken = ClaimsToken("c1", DateTime.Now.AddHours(1)),
            AuthorizationData = new AuthorizationData { Tokens = [EntitlementToken("e1", DateTime.Now.AddHours(1))] }
        };
        var expired = 0;
        provider.OnClaimsTokenExpired += () => expired++;

        // An id the provider does not hold returns false. "e1" with 30 turns only the entitlement
        // validity to Expiring. "c1" with 0 expires the claims token and raises
        // OnClaimsTokenExpired once. RefreshClaimsToken accepts only the current claims token id
        // and then sets ClaimsTokenRefreshRequested.
        Assert.False(provider.UpdateTokenId("unknown", 0));
        Assert.True(provider.UpdateTokenId("e1", 30));
        Assert.Equal((TokenValidity.Valid, TokenValidity.Expiring), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));
        Assert.True(provider.UpdateTokenId("c1", 0));
        Assert.Equal(TokenValidity.Expired, provider.ClaimsTokenValidity);
        Assert.Equal(1, expired);
        Assert.False(provider.RefreshClaimsToken("old"));
        Assert.True(provider.RefreshClaimsToken("c1") && provider.ClaimsTokenRefreshRequested);
    }

    [Fact]
    public void TokensNearTheirExpirationAreExpiringAndPastItExpired()
    {
        var now = DateTime.Now;
        var provider = new TokenProvider
        {
            ClaimsToken = ClaimsToken("c1", now.AddSeconds(30)),
            AuthorizationData = new AuthorizationData { Tokens = [EntitlementToken("e1", now.AddHours(1)), EntitlementToken("e2", now.AddSeconds(-1))] }
        };

        // The claims token has 30 seconds left and becomes Expiring. Token e2 is one second past
        // its expiration, so the entitlement validity is Expired even though e1 is still valid for
        // an hour.
        provider.CheckExpiration(now);

        Assert.Equal((TokenValidity.Expiring, TokenValidity.Expired), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));
    }
}
