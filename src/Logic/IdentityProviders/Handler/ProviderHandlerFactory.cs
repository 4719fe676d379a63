namespace Shared.Client.Logic.IdentityProviders.Handler;

public class ProviderHandlerFactory
{
    public ProviderHandler CreateProviderHandler(IdentityProvider provider) => throw new NotImplementedException();
}
