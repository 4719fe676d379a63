/*
 * A removed session's reason, as handed to the remedy consumer.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class SessionRemoved(string reason)
{
    public string Reason { get; } = reason;
}
