/*
 * A Gateway request that carries the claims, entitlement and untrusted claims tokens as raw
 * strings. It also carries the API version, and its JSON names are fixed by the attributes.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

public class AuthTokenContract : IGatewayContract
{
    [JsonPropertyName("claimsToken")] public string ClaimsToken { get; set; }
    [JsonPropertyName("entitlementToken")] public string EntitlementToken { get; set; }
    [JsonPropertyName("untrustedClaimsToken")] public string UntrustedClaimsToken { get; set; }
    [JsonPropertyName("version")] public int Version { get; set; }
}
