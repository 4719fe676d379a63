/*
 * Cancels rather than submits the action named by Id. It fetches the action as the base Action
 * type, so any kind of pending action can be backed out of, and answers true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondUserActionBackLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        GetUserAction<Logic.Components.Action>(statusProvider, Contract.Id).Cancel();
        return true;
    }
}
