/*
 * Enumerates five states a UI action can be in, from Waiting to Disabled.
 */
namespace Shared.Client.Logic.Components.Ui;

public enum ActionState
{
    Waiting,
    Submitted,
    Cancelled,
    Executed,
    Disabled
}
