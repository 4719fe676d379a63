namespace Shared.Client.Logic.Base.Interfaces;

/// <summary>
/// A logic that moves between states, building what a state needs when entering it and dropping
/// it when leaving.
/// </summary>
public interface IStateLogic
{
}
