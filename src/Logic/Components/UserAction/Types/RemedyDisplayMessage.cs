/*
 * A Gateway's notice; a non-null GroupId links it to the actions that are removed with it.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyDisplayMessage(string message, string actionIdentifier, string? groupId)
{
    public string Message { get; } = message;
    public string ActionIdentifier { get; } = actionIdentifier;
    public string? GroupId { get; } = groupId;
}
