/*
 * Copies the contract's Reason onto the pending ReasonAction found by Id, then submits it. The
 * copy must come first for the submitted action to carry the text, and the call answers true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondReasonContractLogic(RespondReasonContract contract) : ContractLogic<RespondReasonContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = GetUserAction<ReasonAction>(statusProvider, Contract.Id);
        action.Reason = Contract.Reason;
        action.Submit();
        return true;
    }
}
