using Shared.Client.Links;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A Controller the user signs in at, as a profile link named it. IdentityProvider is known once
/// the Controller has said which kind of provider the link's name is.
/// </summary>
public class Profile
{
    /// <summary>
    /// Throws FormatException for a link that is not a profile link.
    /// </summary>
    public Profile(string id, string link)
    {
        var parsed = ProfileLink.Parse(link);
        Id = id;
        Link = link;
        Name = parsed.ProfileName;
        ControllerUrl = parsed.ControllerUrl;
        CaFingerprint = parsed.CaFingerprint;
        IdentityProviderName = parsed.IdentityProviderName;
    }

    public string Id { get; }
    public string Link { get; }
    public string Name { get; }
    public ControllerUrl ControllerUrl { get; }
    public string CaFingerprint { get; set; }
    public string IdentityProviderName { get; }
    public IdentityProvider IdentityProvider { get; set; }
    public bool RememberMe { get; set; }

    /// <summary>
    /// Set when the link was opened to sign in at once.
    /// </summary>
    public bool AutoLoginRequested { get; set; }

    /// <summary>
    /// The host of the Controller whose profile configuration added this profile, if any.
    /// </summary>
    public string? ConfiguredBy { get; set; }

    /// <summary>
    /// Configured profiles with the same name form a group, which picks one of its Controllers by
    /// weight.
    /// </summary>
    public int Weight { get; init; } = 1;

    public string? ExtractedId => Id;

    public string ToLogString() => $"profile '{Name}' ({ControllerUrl.Url.Host}, {Id})";
}
