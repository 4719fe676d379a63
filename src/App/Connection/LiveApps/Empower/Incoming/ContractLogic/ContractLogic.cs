using Shared.Client.Logic.Components.Ui;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// What one UI call does. Execute runs on the logic thread and returns the call's answer; a call
/// that can't be done is refused with a JSON-RPC error.
/// </summary>
public abstract class ContractLogic<T>(T contract)
{
    public const int UnknownActionCode = -11;
    public const int InvalidInputCode = -12;

    protected T Contract { get; } = contract;

    /// <summary>
    /// False for a call that must not wait for the logic thread.
    /// </summary>
    public virtual bool RunsOnLogicThread => true;

    public abstract object Execute(StatusProvider statusProvider);

    /// <summary>
    /// The pending action with the id, of the type the call answers.
    /// </summary>
    protected static TAction GetUserAction<TAction>(StatusProvider statusProvider, string id) where TAction : class
    {
        return statusProvider.GetUserActionFromId(id) as TAction
               ?? throw new RemoteInvocationException($"No pending {typeof(TAction).Name} with id '{id}'.", UnknownActionCode, (object?)null);
    }

    /// <summary>
    /// The pending sign-in form of the type.
    /// </summary>
    protected static TAction GetLoginAction<TAction>(StatusProvider statusProvider) where TAction : class
    {
        return statusProvider.GetPendingConsumerActions().OfType<TAction>().FirstOrDefault()
               ?? throw new RemoteInvocationException($"No pending {typeof(TAction).Name}.", UnknownActionCode, (object?)null);
    }
}
