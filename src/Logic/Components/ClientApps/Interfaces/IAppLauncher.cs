namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

/// <summary>
/// Starts the client apps the user picks in the UI.
/// </summary>
public interface IAppLauncher
{
    event AppTriggeredDelegate OnAppTriggered;
    event AppCancelledDelegate OnAppCancelled;
    void Launch(string uri, string source);
    void AppTriggered(string id);
    void AppCancelled(string id);
}
