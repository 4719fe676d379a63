using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Where the user's identity comes from; the Controller's provider contract says which kind.
/// </summary>
public abstract class IdentityProvider(ProviderNameObject details)
{
    public string Name { get; } = details.Name;
    public string? RedirectUrl { get; set; } = details.RedirectUrl;

    /// <summary>
    /// True when a new sign-in needs the user, so a claims token can't be renewed silently.
    /// </summary>
    public abstract bool RequireUiAction { get; }

    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject providerContract)
    {
        return providerContract.Type?.ToLowerInvariant() switch
        {
            "saml" => new SamlProvider(providerContract),
            "oidc" => new OidcProvider(providerContract),
            "certificate" => new CertificateProvider(providerContract),
            _ => new CredentialProvider(providerContract)
        };
    }

    public virtual LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract
        {
            ProviderName = Name,
            DeviceId = deviceInfo?.DeviceId,
            MachineName = deviceInfo?.MachineName,
            Platform = deviceInfo?.Platform
        };
    }

    /// <summary>
    /// The user part of the on-boarding cookie key, or null while the user is not known.
    /// </summary>
    public virtual string? CreateDistinguishedOnBoardingCookieKey() => null;

    /// <summary>
    /// Forgets the secret used for the last sign-in.
    /// </summary>
    public virtual void DiscardToken(bool keepConnection = false)
    {
    }

    public override string ToString() => $"{GetType().Name} '{Name}'";
}
