namespace Shared.Client.App.Interfaces;

public interface IPlatformTools
{
    /// <summary>
    /// False while the system says this client must not work, for example during shutdown.
    /// </summary>
    bool ShouldIBeRunning { get; }

    bool Pause { set; }

    /// <summary>
    /// Forgets the browser cookies of external sign-ins.
    /// </summary>
    void ClearCookies();
}
