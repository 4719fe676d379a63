/*
 * A read-only value with an entitlement token's id, its expiry (local time, as TokenParser fills
 * it) and its allocated addresses.
 */
namespace Shared.Client.Tokens;

public readonly struct EntitlementTokenInfo
{
    public string TokenId { get; init; }
    public DateTime ExpirationTime { get; init; }
    public string AllocatedIpv4 { get; init; }
    public string AllocatedIpv6 { get; init; }
}
