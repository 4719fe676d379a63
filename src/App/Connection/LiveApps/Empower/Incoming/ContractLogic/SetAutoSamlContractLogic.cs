/*
 * Passes the contract's AutoSaml flag unchanged to StatusProvider.SetAutoSaml and answers the UI's
 * call with true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : ContractLogic<SetAutoSamlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetAutoSaml(Contract.AutoSaml);
        return true;
    }
}
