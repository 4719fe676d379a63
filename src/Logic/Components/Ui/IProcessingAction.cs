namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// An action that shows the UI it is busy while its input is handled.
/// </summary>
public interface IProcessingAction
{
    bool Processing { get; set; }
    event ProcessingDoneDelegate OnProcessingDone;
}
