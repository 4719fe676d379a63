namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Takes what the user gives for a Gateway's requests to the Controller.
/// </summary>
public interface IRemedyActionHandler
{
    void UploadLogs(string id, string hostname, string zipPath);
}
