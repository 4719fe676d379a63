/*
 * Checks ProfileLink.Parse: an sdp link yields the controller URL, the CA fingerprint, the
 * identity provider name and the profile name, while a link missing any part is refused with
 * FormatException.
 */
using Shared.Client.Links;

namespace Shared.Client.Tests.Links;

public class ProfileLinkTests
{
    /// <summary>
    /// A 64-character fingerprint; the three-character one in the refused links is rejected.
    /// </summary>
    private static readonly string Fingerprint = new('a', 64);

    [Fact]
    public void ALinkNamesTheControllerItsCaAndTheProvider()
    {
        var link = ProfileLink.Parse($"sdp://controller.example:8443/?caFingerprint={Fingerprint.ToUpperInvariant()}&identityProvider=Corp%20SSO&profileName=Office");

        // The sdp scheme becomes https, with host and port kept.
        Assert.Equal(new Uri("https://controller.example:8443/"), link.ControllerUrl.Url);
        // The fingerprint was given in upper case and comes back in lower case.
        Assert.Equal(Fingerprint, link.CaFingerprint);
        // %20 in the provider name is decoded to a space.
        Assert.Equal("Corp SSO", link.IdentityProviderName);
        Assert.Equal("Office", link.ProfileName);
        // Without profileName, the host name becomes the profile name.
        Assert.Equal("controller.example", ProfileLink.Parse($"sdp://controller.example/?caFingerprint={Fingerprint}&identityProvider=x").ProfileName);
    }

    [Theory]
    [InlineData("https://controller.example/?caFingerprint={0}&identityProvider=x")]
    [InlineData("not a link")]
    [InlineData("sdp://controller.example/?caFingerprint=abc&identityProvider=x")]
    [InlineData("sdp://controller.example/?identityProvider=x")]
    [InlineData("sdp://controller.example/?caFingerprint={0}")]
    public void ALinkThatLacksAPartIsRefused(string link)
    {
        // {0} is filled with the valid fingerprint; string.Format leaves links without it
        // unchanged.
        Assert.Throws<FormatException>(() => ProfileLink.Parse(string.Format(link, Fingerprint)));
    }
}
