/*
 * A Gateway's request for a reason; the user's answer is added as a reason claim under
 * Properties.ClaimSuffix.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyReason(string message, RemedyProperties properties, string actionIdentifier, string? groupId)
{
    public string Message { get; } = message;
    public RemedyProperties Properties { get; } = properties;
    public string ActionIdentifier { get; } = actionIdentifier;
    public string? GroupId { get; } = groupId;
}
