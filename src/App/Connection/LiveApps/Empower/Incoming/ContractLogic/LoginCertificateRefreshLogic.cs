/*
 * Passes the UI's refresh flag to the pending certificate sign-in form and submits it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateRefreshLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = GetLoginAction<CertificateLoginAction>(statusProvider);
        // The flag is set before submitting; with no certificate form pending, the call fails with
        // the UnknownActionCode error instead.
        action.Refresh = Contract.Refresh;
        action.SubmitWithLinks();
        return true;
    }
}
