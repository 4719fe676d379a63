/*
 * Finds the pending RenewCertificatePinAction by the contract's Id and sets its Pin from the
 * contract. Only then does it submit, so the submit sees the PIN, and the call answers true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : ContractLogic<RespondCertificatePinContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = GetUserAction<RenewCertificatePinAction>(statusProvider, Contract.Id);
        action.Pin = Contract.Pin;
        action.Submit();
        return true;
    }
}
