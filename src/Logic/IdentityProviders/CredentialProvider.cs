using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with user name and password. They are kept after sign-in: a renewal signs in again
/// with them, and an OTP or push may send the password.
/// </summary>
public class CredentialProvider(ProviderNameObject details) : IdentityProvider(details), IRememberMe
{
    public Credentials Credentials { get; set; }
    public bool RememberMe { get; set; }
    public override bool RequireUiAction => false;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.Username = Credentials?.Username;
        contract.Password = Credentials?.Password;
        return contract;
    }

    public override string? CreateDistinguishedOnBoardingCookieKey() => Credentials?.Username;
}
