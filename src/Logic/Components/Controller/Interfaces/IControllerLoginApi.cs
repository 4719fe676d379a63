namespace Shared.Client.Logic.Components.Controller.Interfaces;

/// <summary>
/// Signs a user in at one Controller.
/// </summary>
public interface IControllerLoginApi
{
}
