/*
 * Turns Controller token strings into typed objects by decoding the middle part and deserializing
 * its JSON; no signature is checked here. ParseAuthorizationData runs ParseEntitlementToken over
 * each raw token and pairs the results with the response's other fields. CreateDeviceClaimsToken
 * goes the other way and writes an unsigned token whose header names alg none. ReadPayload is the
 * step the parsers share, and it refuses any token that does not split into exactly three parts
 * before decoding anything.
 */
using System.Buffers.Text;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// Reads the tokens the Controller issues: three Base64url parts, header, JSON payload and
/// signature, separated by dots. The client reads the payload; the signature is for the servers.
/// </summary>
public static class TokenParser
{
    /// <summary>
    /// The JSON shape of an entitlement token. ParseEntitlementToken splits it into the token info
    /// and the site entitlements.
    /// </summary>
    private class EntitlementPayload
    {
        public string TokenId { get; init; }
        public DateTime ExpirationTime { get; init; }
        public string AllocatedIpv4 { get; init; }
        public string AllocatedIpv6 { get; init; }
        public SiteInfo Site { get; init; }
        public List<Entitlement> Entitlements { get; init; } = [];
    }

    /// <summary>
    /// Throws FormatException for anything that is not a readable token.
    /// </summary>
    public static ClaimsToken ParseClaimsToken(string token) => new(token, ReadPayload<ClaimsTokenInfo>(token));

    public static EntitlementToken ParseEntitlementToken(string token)
    {
        var payload = ReadPayload<EntitlementPayload>(token);
        // ToLocalTime leaves a Local-kind time as it is and treats an Unspecified one as UTC.
        var info = new EntitlementTokenInfo
        {
            TokenId = payload.TokenId,
            ExpirationTime = payload.ExpirationTime.ToLocalTime(),
            AllocatedIpv4 = payload.AllocatedIpv4,
            AllocatedIpv6 = payload.AllocatedIpv6
        };
        // The payload's Site object becomes SiteInfo, and its Name labels the SiteEntitlements
        // built from the same payload.
        return new EntitlementToken(token, info, payload.Site,
            new SiteEntitlements { SiteName = payload.Site.Name, Entitlements = payload.Entitlements });
    }

    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response)
    {
        // A null list counts as empty. One unreadable token makes the whole call throw, since each
        // token goes through ParseEntitlementToken. SiteEntitlements is taken from the parsed
        // tokens, so both lists keep the same order.
        var tokens = (response.EntitlementTokens ?? []).Select(ParseEntitlementToken).ToList();
        // A null or empty claims token gives a null ClaimsToken instead of an exception.
        return new AuthorizationData
        {
            ClaimsToken = string.IsNullOrEmpty(response.ClaimsToken) ? null : ParseClaimsToken(response.ClaimsToken),
            Tokens = tokens,
            SiteEntitlements = tokens.Select(token => token.SiteEntitlements).ToList(),
            ClientSettings = response.ClientSettings,
            ProfileSettings = response.ProfileSettings,
            RingfenceRules = response.RingfenceRules,
            MessageOfTheDay = response.MessageOfTheDay,
            HelpUrl = response.HelpUrl,
            ClientUpdateUrl = response.ClientUpdateUrl,
            ForceClientUpdate = response.ForceClientUpdate,
            ProxyAutoConfigUrl = response.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = response.ProxyAutoConfigPersist,
            TrustedNetworkCheckDnsSuffix = response.TrustedNetworkCheckDnsSuffix
        };
    }

    /// <summary>
    /// The device claims as an unsigned token of the same shape.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
    {
        string payload;
        // Serialized under the same lock that AddClaim and AddReasonClaim take, so a concurrent
        // claim change cannot alter the dictionary while it is written.
        lock (deviceClaimsToken.Plain)
        {
            payload = Serializer.ToJson(deviceClaimsToken.Plain);
        }

        // The payload {} becomes the encoded header, a dot, the encoded {}, and a trailing dot.
        // The third part is empty, so ReadPayload still splits it into three parts.
        return $"{Encode("{\"alg\":\"none\"}")}.{Encode(payload)}.";
    }

    /// <summary>
    /// The UTF-8 bytes, Base64url-encoded without '=' padding.
    /// </summary>
    private static string Encode(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    private static T ReadPayload<T>(string token)
    {
        // A null token gives an empty array and so the exception below; 'a.b' and 'a.b.c.d' fail
        // the same way.
        var parts = token?.Split('.') ?? [];
        if (parts.Length != 3)
        {
            throw new FormatException("The token does not have three parts.");
        }

        // Only the middle part is decoded; characters outside Base64url make DecodeFromChars throw
        // FormatException.
        return Serializer.ToObject<T>(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])));
    }
}
