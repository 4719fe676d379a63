/*
 * Fills the pending credentials sign-in form with the user name, the password and both remember
 * flags from the UI, then submits it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCredentialsContractLogic(LoginCredentialsContract contract) : ContractLogic<LoginCredentialsContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // With no credentials form pending, the UnknownActionCode error is raised and nothing is
        // changed.
        var action = GetLoginAction<CredentialsLoginAction>(statusProvider);
        action.Username = Contract.Username;
        action.Password = Contract.Password;
        action.RememberMe = Contract.RememberMe;
        action.UseStoredCredentials = Contract.UseStoredCredentials;
        action.SubmitWithLinks();
        return true;
    }
}
