using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// The connection to one Gateway of a site.
/// </summary>
public interface IGatewayLogic : IDisposable
{
    string GatewayName { get; }
    bool IsConnected { get; }
    bool NeedsUpdate { get; }

    void Process(Time currentTime);

    /// <summary>
    /// Sets how the reconnect delay behaves, for example to stop retrying.
    /// </summary>
    void ChangeTimeoutBehavior(RetryTimer.Behavior behavior);

    /// <summary>
    /// Logs in again on the next Process.
    /// </summary>
    void ForceReconnect();

    /// <summary>
    /// Tells the Gateway which sites can't be reached.
    /// </summary>
    void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);
}
