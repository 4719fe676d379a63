/*
 * Handles a FIDO2 PIN reply by fetching the pending OtpAction named by the contract's Id. It
 * copies the contract's Pin into the action's Fido2Pin before submitting, so the submit sees it,
 * and answers true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaFido2PinContractLogic(RespondMfaContract contract) : ContractLogic<RespondMfaContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = GetUserAction<OtpAction>(statusProvider, Contract.Id);
        action.Fido2Pin = Contract.Pin;
        action.Submit();
        return true;
    }
}
