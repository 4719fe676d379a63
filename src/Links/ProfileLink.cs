/*
 * Parse checks a link in a fixed order and throws at the first failure: scheme and host, then the
 * fingerprint, then the identity provider. Only a link that passes all three checks yields a
 * ProfileLink, whose properties are set once through init.
 */
using System.Text.RegularExpressions;
using System.Web;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;

namespace Shared.Client.Links;

/// <summary>
/// A profile link: sdp://controller-host[:port]/?caFingerprint=HEX&amp;identityProvider=NAME
/// [&amp;profileName=NAME][&amp;spaName=NAME&amp;spaKey=KEY]. The Controller is reached at https on
/// the same host and port; caFingerprint is the SHA-256 of the Controller's CA certificate.
/// </summary>
public partial class ProfileLink
{
    public const string Scheme = "sdp";

    public ControllerUrl ControllerUrl { get; private init; }
    public string CaFingerprint { get; private init; }
    public string IdentityProviderName { get; private init; }
    public string ProfileName { get; private init; }

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex FingerprintPattern();

    /// <summary>
    /// Throws FormatException naming what is wrong with the link.
    /// </summary>
    public static ProfileLink Parse(string link)
    {
        // The link is trimmed first; a null link fails TryCreate and gets the same message as a
        // wrong scheme.
        if (!Uri.TryCreate(link?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Scheme || string.IsNullOrEmpty(uri.Host))
        {
            throw new FormatException($"A profile link starts with '{Scheme}://' and the Controller's host.");
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        // Colons are removed and letters lowered, so a colon-separated upper-case fingerprint
        // still matches the 64 lower-case hex digits of FingerprintPattern.
        var fingerprint = query["caFingerprint"]?.Replace(":", "").ToLowerInvariant();
        if (fingerprint == null || !FingerprintPattern().IsMatch(fingerprint))
        {
            throw new FormatException("The profile link has no valid caFingerprint.");
        }

        var identityProvider = query["identityProvider"];
        if (string.IsNullOrWhiteSpace(identityProvider))
        {
            throw new FormatException("The profile link names no identityProvider.");
        }

        // A SPA config exists only when spaKey is non-empty; its name falls back to the link's
        // host.
        var spa = string.IsNullOrEmpty(query["spaKey"]) ? null : new SpaConfig { Name = query["spaName"] ?? uri.Host, Key = query["spaKey"] };
        // A link without a port maps to 443, while a link with port 8443 gives an https URL on
        // port 8443.
        var controller = new UriBuilder(Uri.UriSchemeHttps, uri.Host, uri.IsDefaultPort ? 443 : uri.Port).Uri;
        // ProfileName falls back to the host when profileName is missing or blank, and
        // CaFingerprint keeps the normalized form.
        return new ProfileLink
        {
            ControllerUrl = new ControllerUrl(controller, spa),
            CaFingerprint = fingerprint,
            IdentityProviderName = identityProvider,
            ProfileName = string.IsNullOrWhiteSpace(query["profileName"]) ? uri.Host : query["profileName"]
        };
    }
}
