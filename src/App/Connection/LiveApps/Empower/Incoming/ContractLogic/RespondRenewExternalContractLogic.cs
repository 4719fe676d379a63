/*
 * Submits the pending RenewExternalAction that the contract's Id names, reading nothing else from
 * the contract, and returns true as the answer to the UI.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewExternalContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        GetUserAction<RenewExternalAction>(statusProvider, Contract.Id).Submit();
        return true;
    }
}
