/*
 * Creates the certificate renewal action under one fixed id, passing the name on to
 * RenewUserAction.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewCertificateAction(string name) : RenewUserAction(FixedId, name)
{
    private const string FixedId = "renew-certificate";

    public override string ToString()
    {
        return "Name: " + Name;
    }

    public override string Type => "renewCertificate";
}
