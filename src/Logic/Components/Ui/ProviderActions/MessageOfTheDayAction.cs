/*
 * Wraps a message-of-the-day text in a user action with a fixed id, so every instance shares that
 * id.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class MessageOfTheDayAction(string message) : UserAction(FixedId, message, null, null)
{
    private const string FixedId = "message-of-the-day";

    public override string ToString()
    {
        return "Message: " + Message;
    }

    public override string Type => "messageOfTheDay";
}
