namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The connection state of a session; 0 is the idle state of no session.
/// </summary>
public enum ConnectionStatus
{
    Idle = 0,
    Connecting,
    Connected,
    Subscribed,
    Presharedkey,
    Disconnecting
}
