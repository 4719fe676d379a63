namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something for the user that the user action life cycle turns into a prompt.
/// </summary>
public interface IConsumable
{
}
