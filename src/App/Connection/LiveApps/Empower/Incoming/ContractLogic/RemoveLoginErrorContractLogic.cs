/*
 * Clears the sign-in and sign-out errors on every pending sign-in action, then pushes the current
 * state so the UIs stop showing them.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // With no sign-in actions pending, nothing is cleared, but the state is still sent and
        // true returned.
        foreach (var action in statusProvider.GetPendingConsumerActions().OfType<Logic.Components.Action>().Where(action => action is ILoginAction))
        {
            action.ErrorMessage = null;
            action.LogoutErrorMessage = null;
        }

        statusProvider.SendCurrentState();
        return true;
    }
}
