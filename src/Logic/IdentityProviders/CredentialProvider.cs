using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with user name and password. A renewal asks the user for the password again.
/// </summary>
public class CredentialProvider(ProviderNameObject details) : IdentityProvider(details), IRememberMe
{
    public Credentials Credentials { get; set; }
    public bool RememberMe { get; set; }
    public override bool RequireUiAction => true;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.Username = Credentials?.Username;
        contract.Password = Credentials?.Password;
        return contract;
    }

    public override string? CreateDistinguishedOnBoardingCookieKey() => Credentials?.Username;

    /// <summary>
    /// Forgets the password; the user name stays, for the renewal and the OTP of the session.
    /// </summary>
    public override void DiscardToken(bool keepConnection = false) => Credentials = new Credentials(Credentials?.Username, null);
}
