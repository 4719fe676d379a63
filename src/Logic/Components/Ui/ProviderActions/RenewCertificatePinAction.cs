namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Fixed id, so only one certificate PIN renewal prompt can exist at a time.
/// </summary>
public class RenewCertificatePinAction(string name) : RenewUserAction(FixedId, name)
{
    private const string FixedId = "renew-certificate-pin";

    public string Pin { get; set; }

    public override string Type => "renewCertificatePin";
}
