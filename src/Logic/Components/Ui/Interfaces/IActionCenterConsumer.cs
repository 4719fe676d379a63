namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// What the UI side reads from the action center.
/// </summary>
public interface IActionCenterConsumer
{
    List<IAction> GetPendingConsumerActions();
    IUserAction GetUserActionFromId(string id);
}
