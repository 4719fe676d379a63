/*
 * Whether a control channel is currently connected or disconnected.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public enum Connection
{
    Connected,
    Disconnected
}
