namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// What the UI's calls do in the action center of a session.
/// </summary>
public interface IActionCenterSession
{
    event AutoLoginCancelledDelegate OnAutoLoginCancelled;
    void ActivateAction(string id);
    void DeactivateAction(string id);
    void CancelAutoLogin();
}
