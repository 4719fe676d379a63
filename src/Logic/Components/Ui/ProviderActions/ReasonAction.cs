/*
 * Asks for a reason. ClaimsSuffix is fixed at creation, while Reason stays settable for the
 * entered answer.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ReasonAction(string id, string claimsSuffix, string message, string source, string groupId) : UserAction(id, message, source, groupId)
{
    public string ClaimsSuffix { get; } = claimsSuffix;
    public string Reason { get; set; }

    public override string ToString()
    {
        return $"ClaimsSuffix: {ClaimsSuffix}, Message: {Message}, Reason: {Reason}";
    }

    public override string Type => "reason";
}
