namespace Shared.Client.Logic.Components.Controller.Contracts;

public class ProviderNameObject
{
    public string Name { get; set; }
    /// <summary>
    /// Credentials, Saml, Oidc or Certificate.
    /// </summary>
    public string Type { get; set; }
    public string RedirectUrl { get; set; }
}
