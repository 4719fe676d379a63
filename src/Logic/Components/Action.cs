using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components;

/// <summary>
/// Something pending in the action center. Whoever asked for it listens to OnUserInput, raised by
/// Submit, and OnCancel, raised by Cancel.
/// </summary>
public abstract class Action : IAction
{
    private ActionState _state;

    public event ActionStateChangedDelegate OnStateChange;
    public event UserInputDelegate OnUserInput;
    public event CancelDelegate OnCancel;

    public List<string> GroupIds { get; } = [];
    public ErrorMessage ErrorMessage { get; set; }
    public ErrorMessage? LogoutErrorMessage { get; set; }

    public ActionState State
    {
        get => _state;
        private set
        {
            _state = value;
            OnStateChange?.Invoke(value);
        }
    }

    public void WaitForUserInput() => State = ActionState.Waiting;

    public void Submit()
    {
        State = ActionState.Submitted;
        OnUserInput?.Invoke();
    }

    public void Cancel()
    {
        State = ActionState.Cancelled;
        OnCancel?.Invoke();
    }

    public void Finish() => State = ActionState.Executed;
}
