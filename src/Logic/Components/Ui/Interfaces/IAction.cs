/*
 * An action waiting for input; actions that share a GroupIds entry leave together.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public interface IAction
{
    List<string> GroupIds { get; }
    void WaitForUserInput();
    void Finish();
}
