/*
 * Holds the result of a SAML sign-in. Token and Username are set from outside, and
 * CreateAuthenticationContract copies them into the base login contract as SamlResponse and
 * Username. Username also serves as the user part of the on-boarding cookie key.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in at a SAML identity provider in the browser; Token is its SAML response.
/// </summary>
public class SamlProvider(ProviderNameObject details) : IdentityProvider(details)
{
    public string Token { get; set; }
    public string Username { get; set; }
    public override bool RequireUiAction => true;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SamlResponse = Token;
        contract.Username = Username;
        return contract;
    }

    public override string? CreateDistinguishedOnBoardingCookieKey() => Username;

    /// <summary>
    /// keepConnection is ignored, and Username survives, so the cookie key stays the same after a
    /// discard.
    /// </summary>
    public override void DiscardToken(bool keepConnection = false) => Token = null;
}
