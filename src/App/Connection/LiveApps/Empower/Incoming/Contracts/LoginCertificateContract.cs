/*
 * Incoming sign-in payload: a certificate thumbprint and PIN, plus cancel-PIN and refresh flags.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCertificateContract
{
    public string Thumbprint { get; set; }
    public string Pin { get; set; }
    public bool CancelPin { get; set; }
    public bool Refresh { get; set; }
}
