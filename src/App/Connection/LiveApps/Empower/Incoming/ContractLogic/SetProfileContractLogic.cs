/*
 * Switches the status provider to the profile whose id the contract carries, using the same
 * SwitchProfile call used after adding a profile, and answers true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetProfileContractLogic(SetProfileContract contract) : ContractLogic<SetProfileContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SwitchProfile(Contract.Profile);
        return true;
    }
}
