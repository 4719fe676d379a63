/*
 * Tells the action center that the UI cancelled the app with the contract's id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AppCancelledContractLogic(AppCancelledContract contract) : ContractLogic<AppCancelledContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // A null ActionCenter skips the call; the answer is true either way.
        statusProvider.ActionCenter?.AppCancelled(Contract.Id);
        return true;
    }
}
