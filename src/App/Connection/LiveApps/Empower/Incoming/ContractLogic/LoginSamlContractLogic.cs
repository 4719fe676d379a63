/*
 * Hands the pending external sign-in form the UI's live app instance and switch-user flag, then
 * submits it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginSamlContractLogic(LoginSamlContract contract) : ContractLogic<LoginSamlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // Raises the UnknownActionCode error when no external form is pending.
        var action = GetLoginAction<ExternalLoginAction>(statusProvider);
        action.LiveAppInstance = Contract.LiveAppInstance;
        action.SwitchUser = Contract.SwitchUser;
        action.SubmitWithLinks();
        return true;
    }
}
