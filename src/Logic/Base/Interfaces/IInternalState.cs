namespace Shared.Client.Logic.Base.Interfaces;

/// <summary>
/// A state of a state logic.
/// </summary>
public interface IInternalState
{
}
