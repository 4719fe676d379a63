/*
 * Fetches the pending RenewCredentialsAction by Id and sets its Password from the contract before
 * calling Submit, so the submit sees it. No username is read, and the call answers true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : ContractLogic<RespondCredentialsContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = GetUserAction<RenewCredentialsAction>(statusProvider, Contract.Id);
        action.Password = Contract.Password;
        action.Submit();
        return true;
    }
}
