namespace Shared.Client.App.Interfaces;

public class TimeoutSettings
{
    /// <summary>
    /// Seconds a new session shows Connecting before it counts as connected without sites.
    /// </summary>
    public int ConnectingStatusTimeout { get; set; } = 30;

    /// <summary>
    /// Milliseconds device scripts may run for one device claims update.
    /// </summary>
    public int RunScriptTimeout { get; set; } = 10000;
}
