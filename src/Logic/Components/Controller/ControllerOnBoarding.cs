/*
 * Builds the storage key for an on-boarding cookie from the controller's CA certificate, a user
 * section taken from the identity provider, and the device ID. No key is produced when the user
 * section is null or empty.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;
using System.Security;
using System.Text.RegularExpressions;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerOnBoarding
{
    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider,
        DeviceInfo deviceInfo)
    {
        var userSection = provider.CreateDistinguishedOnBoardingCookieKey();
        return DistinguishedOnBoardingCookieKey(caCertificate, userSection, deviceInfo);
    }

    /// <summary>
    /// See <see cref="Client.Logic.Components.Login.LoginHandler"/>.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string caCertificate, string? userSection, DeviceInfo deviceInfo)
    {
        // Not in on-boarding mode.
        if (string.IsNullOrEmpty(userSection))
        {
            return null;
        }

        var onBoardingPrefix = GetOnBoardingPrefix(caCertificate);
        // The key is the prefix, the user section and the device ID, joined by hyphens.
        return $"{onBoardingPrefix}-{userSection}-{deviceInfo.DeviceId}";
    }

    public static string GetOnBoardingPrefix(string caCertificate)
    {
        var thumb = caCertificate.GetSha256ThumbprintLower();

        // Temporary measure to restore on-boarding procedure while we develop a more powerful
        // and permanent credential storage.
        return $"onboardingcookie-{Regex.Replace(thumb.ToLower(), "(..(?!$))", "$1:")}";
    }
}
