/*
 * Answer to a password request: the claim suffix and optional provider id, with password, SAML
 * response, ID token and signed-data fields.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class EnterPasswordContract
{
    public string ClaimSuffix { get; set; }
    public string? ProviderId { get; set; }
    public string Password { get; set; }
    public string SamlResponse { get; set; }
    public string IdToken { get; set; }
    public SignedData SignedData { get; set; }
}
