/*
 * Forwards the UI's activation of an action, by id, to the action center and answers true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ActivateActionContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // If ActionCenter is null, nothing happens and the call still answers true.
        statusProvider.ActionCenter?.ActivateAction(Contract.Id);
        return true;
    }
}
