using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AbortProfileSelectionContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    /// <summary>
    /// Runs at once: the selection it aborts holds the logic thread.
    /// </summary>
    public override bool RunsOnLogicThread => false;

    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.AbortProfileSelection();
        return true;
    }
}
