using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// A stored OIDC refresh token with the user it was issued to.
/// </summary>
public class OidcRefreshToken
{
    public string RefreshToken { get; init; }
    public string Username { get; init; }

    /// <summary>
    /// Null for an empty string; malformed JSON throws FormatException.
    /// </summary>
    public static OidcRefreshToken? CreateFromJson(string json) => string.IsNullOrEmpty(json) ? null : Serializer.ToObject<OidcRefreshToken>(json);
}
