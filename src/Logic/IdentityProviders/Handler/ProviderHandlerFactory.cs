using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// The handler of an external identity provider; one that signs in without the browser has none.
/// </summary>
public class ProviderHandlerFactory(ActionCenter actionCenter, ISecureStorage secureStorage)
{
    public ProviderHandler? CreateProviderHandler(IdentityProvider provider) => provider switch
    {
        SamlProvider saml => new SamlHandler(actionCenter, saml),
        OidcProvider oidc => new OidcHandler(actionCenter, secureStorage, oidc),
        _ => null
    };
}
