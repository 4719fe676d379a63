/*
 * Submits the pending OtpAction named by the contract's Id without setting any field on it, then
 * answers the UI's call with true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaPushContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        GetUserAction<OtpAction>(statusProvider, Contract.Id).Submit();
        return true;
    }
}
