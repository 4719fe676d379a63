/*
 * Sorts ConnectionStatus values into connected, logged-in and disconnected groups for callers.
 */
namespace Shared.Client.Logic.Components.Ui;

public static class ConnectionStatusExtensions
{
    public static bool IsConnected(this ConnectionStatus connectionStatus)
    {
        return connectionStatus is ConnectionStatus.Connected or ConnectionStatus.Subscribed
            or ConnectionStatus.Presharedkey;
    }

    public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
    {
        // Connecting counts as logged in but not as connected.
        return connectionStatus.IsConnected() || connectionStatus == ConnectionStatus.Connecting;
    }

    public static bool IsDisconnected(this ConnectionStatus connectionStatus)
    {
        // Statuses that are not listed here, such as Connecting, are not disconnected either.
        return connectionStatus is ConnectionStatus.Idle or ConnectionStatus.Disconnecting;
    }
}
