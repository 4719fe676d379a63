/*
 * Answers the UI with the entitlement contracts from the session details handler; unlike most
 * calls here, the answer is that data, not true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class GetEntitlementsContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return statusProvider.SessionDetailsHandler.GetEntitlementsContracts();
    }
}
