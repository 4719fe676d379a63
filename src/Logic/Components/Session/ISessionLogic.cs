/*
 * Declares what the rest of the client uses of one session: the profile it serves, its connection
 * status and suspension, its UI parts and Controller settings, and the calls that drive it each
 * tick, suspend and resume it, sign it out and let it react to a pushed profile configuration.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The sign-in and connection of one profile.
/// </summary>
public interface ISessionLogic : IDisposable
{
    Profile Profile { get; }
    ConnectionStatus ConnectionStatus { get; }
    bool IsSuspended { get; }
    IActionCenter ActionCenter { get; }
    SessionDetailsHandler SessionDetailsHandler { get; }
    ControllerDefinedClientSettings? ClientSettings { get; }
    string? HelpUrl { get; }

    /// <summary>
    /// Called repeatedly with the current time to move the session forward.
    /// </summary>
    void Process(Time currentTime);
    void Suspend(bool byPolicy = false);
    void Resume();
    void Logout(bool removeCredentials, ErrorMessage? errorMessage = null);
    void PortalBannerShown();
    /// <summary>
    /// The caller passes, as a callback returning a Task, the work that applies the new
    /// configuration.
    /// </summary>
    void HandleProfileConfigurationChanged(Func<Task> applyProfileConfiguration);
    void AbortPendingUserActions(Type type);
    void LogExtraInfo(string systemTempDir);
}
