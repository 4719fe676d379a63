using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in at an OpenID Connect provider in the browser; the ID token signs in at the Controller
/// and the refresh token gets a new one without the browser.
/// </summary>
public class OidcProvider(ProviderNameObject details) : IdentityProvider(details)
{
    public string IdToken { get; set; }
    public string? RefreshToken { get; set; }
    public string Username { get; set; }
    public bool HasTokens => !string.IsNullOrEmpty(IdToken);
    public override bool RequireUiAction => true;

    public void UpdateDetails(ProviderNameObject details) => RedirectUrl = details.RedirectUrl;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.IdToken = IdToken;
        contract.Username = Username;
        return contract;
    }

    public override string? CreateDistinguishedOnBoardingCookieKey() => Username;

    public override void DiscardToken(bool keepConnection = false) => IdToken = null;
}
