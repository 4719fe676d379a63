/*
 * Answers the PIN prompt of the pending certificate sign-in, or cancels it, then submits the form.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Net;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificatePinContractLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = GetLoginAction<CertificateLoginAction>(statusProvider);
        // CancelPin wins over any PIN the contract carries.
        if (Contract.CancelPin)
        {
            action.SetCancelPin();
        }
        else
        {
            // NetworkCredential turns the plain PIN string into the SecureString the form takes;
            // its empty user name plays no part.
            action.Pin = new NetworkCredential("", Contract.Pin).SecurePassword;
        }

        action.SubmitWithLinks();
        return true;
    }
}
