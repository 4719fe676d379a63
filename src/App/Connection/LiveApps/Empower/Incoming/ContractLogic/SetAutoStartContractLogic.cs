/*
 * Hands the contract's AutoStart flag to StatusProvider.SetAutoStart as it is and answers the UI's
 * call with true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoStartContractLogic(SetAutoStartContract contract) : ContractLogic<SetAutoStartContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetAutoStart(Contract.AutoStart);
        return true;
    }
}
