/*
 * Adds an Id, display flags and activation to an action; UserAction's Activate and Deactivate set
 * Active.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public interface IUserAction : IAction
{
    string Id { get; }
    bool Dismissable { get; }
    bool NotSupported { get; }
    void Activate();
    void Deactivate();
}
