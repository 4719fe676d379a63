/*
 * Passes the contract's KeepCredentials flag unchanged to StatusProvider.SetKeepCredentials and
 * answers the UI's call with true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : ContractLogic<SetKeepCredentialsContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetKeepCredentials(Contract.KeepCredentials);
        return true;
    }
}
