/*
 * Shows a plain message as a user action with no source; ToString prefixes it with the "Message: "
 * label.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class DisplayMessageAction(string id, string message, string groupId) : UserAction(id, message, null, groupId)
{
    public override string ToString()
    {
        return "Message: " + Message;
    }

    public override string Type => "displayMessage";
}
