/*
 * Sets HasUserApproval in the app settings to true without reading the empty contract. It then
 * calls SendCurrentState and answers true, with the flag set before the state is sent.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : ContractLogic<VerifyUserApprovalContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.AppSettings.HasUserApproval = true;
        statusProvider.SendCurrentState();
        return true;
    }
}
