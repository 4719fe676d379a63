/*
 * Tells the action center that the UI triggered the app with the contract's id, then answers true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AppTriggeredContractLogic(AppTriggeredContract contract) : ContractLogic<AppTriggeredContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // With no ActionCenter, the call is skipped silently.
        statusProvider.ActionCenter?.AppTriggered(Contract.Id);
        return true;
    }
}
