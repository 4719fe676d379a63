/*
 * Passes the contract's PinCaching flag unchanged to StatusProvider.SetPinCaching and answers the
 * UI's call with true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetPinCachingContractLogic(SetPinCachingContract contract) : ContractLogic<SetPinCachingContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetPinCaching(Contract.PinCaching);
        return true;
    }
}
