/*
 * Identity provider that signs in with a stored user certificate, putting its id into the login
 * contract.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a user certificate.
/// </summary>
public class CertificateProvider(ProviderNameObject details) : IdentityProvider(details)
{
    public SecureCertificate SecureCertificate { get; set; }
    public override bool RequireUiAction => true;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        // When no certificate is set, the contract's Certificate stays null.
        contract.Certificate = SecureCertificate?.Id;
        return contract;
    }
}
