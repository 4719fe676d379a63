using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// The user's answer to an enter-password remedy: a password, a SAML or ID token, or data signed
/// with a certificate.
/// </summary>
public class EnterPasswordInfo(RemedyProperties remedyProperties, string password = null, string samlToken = null,
    string idToken = null, SignedData signedData = null)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string Password { get; } = password;
    public string SamlToken { get; } = samlToken;
    public string IdToken { get; } = idToken;
    public SignedData SignedData { get; } = signedData;

    public override string ToString() => RemedyProperties.ToString();
}
