/*
 * Adds a processing flag to actions and raises OnProcessingDone each time that flag is set to
 * false.
 */
namespace Shared.Client.Logic.Components.Ui;

public abstract class ProcessingAction : Action, IProcessingAction
{
    public event ProcessingDoneDelegate OnProcessingDone;

    private bool _processing;

    public bool Processing
    {
        get => _processing;
        // Setting false raises the event even when the flag was already false.
        set
        {
            _processing = value;
            if (!_processing)
            {
                OnProcessingDone?.Invoke();
            }
        }
    }

    protected ProcessingAction()
    {
        // A Disabled or Executed state ends processing.
        OnStateChange += HandleStateChanged;
    }

    private void HandleStateChanged(ActionState state)
    {
        if (state is ActionState.Disabled or ActionState.Executed)
        {
            Processing = false;
        }
    }

    protected void SubmitWithProcessing()
    {
        // The flag is set before Submit, so a state change raised during Submit can still clear
        // it.
        Processing = true;
        Submit();
    }
}
