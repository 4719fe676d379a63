namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets a new token from an external identity provider.
/// </summary>
public abstract class ProviderHandler
{
    /// <summary>
    /// Starts getting a token; onInput is called once the provider has answered. Returns true when
    /// the token was got at once.
    /// </summary>
    public abstract bool RenewToken(Action onInput, Guid? liveAppInstance, bool switchUser, bool autoLogin);

    public abstract void CleanUp();
}
