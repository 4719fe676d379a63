namespace Shared.Client.Logic.Base.Interfaces;

/// <summary>
/// A logic that moves between states: it builds what a state needs when entering it and drops it
/// when leaving.
/// </summary>
public interface IStateLogic
{
    void PrepareState(IInternalState internalState);
    void DiscardState(IInternalState internalState);
    void HandleConnectionStatusChanged();
}
