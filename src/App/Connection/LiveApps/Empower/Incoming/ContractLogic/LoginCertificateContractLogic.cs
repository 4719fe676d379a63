/*
 * Signs in with the certificate the UI picked, named by its thumbprint, on the pending certificate
 * form.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateContractLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // Raises the UnknownActionCode error if no certificate form is pending; the thumbprint is
        // set before the form is submitted.
        var action = GetLoginAction<CertificateLoginAction>(statusProvider);
        action.SetCertificateThumbprint(Contract.Thumbprint);
        action.SubmitWithLinks();
        return true;
    }
}
