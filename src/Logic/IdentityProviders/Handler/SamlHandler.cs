namespace Shared.Client.Logic.IdentityProviders.Handler;

public class SamlHandler : ProviderHandler
{
    public override bool RenewToken(Action onInput, Guid? liveAppInstance, bool switchUser, bool autoLogin) => throw new NotImplementedException();

    public void Retry(SamlProvider provider, Guid? liveAppInstance) => throw new NotImplementedException();

    public override void CleanUp() => throw new NotImplementedException();
}
