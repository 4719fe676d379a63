using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Sends the UI the link to the provider's sign-in page, which names the listener as the return
/// address; the SAML response it brings back becomes the provider's token.
/// </summary>
public class SamlHandler(ActionCenter actionCenter, SamlProvider provider) : ProviderHandler
{
    private string? _link;

    public override bool RenewToken(Action onInput, Guid? liveAppInstance, bool switchUser, bool autoLogin)
    {
        var returnAddress = ListenForAnswer(answer =>
        {
            provider.Token = answer["SAMLResponse"] ?? provider.Token;
            return !string.IsNullOrEmpty(answer["SAMLResponse"]);
        }, onInput);
        _link = $"{provider.RedirectUrl}{(provider.RedirectUrl!.Contains('?') ? '&' : '?')}returnUrl={Uri.EscapeDataString(returnAddress)}";
        Retry(provider, liveAppInstance);
        return false;
    }

    public void Retry(SamlProvider provider, Guid? liveAppInstance) => actionCenter.SendSamlLink(_link!, liveAppInstance);
}
