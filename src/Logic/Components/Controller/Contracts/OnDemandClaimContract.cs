/*
 * A named claim with a command and its parameters. ToString shows the name and the command.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OnDemandClaimContract
{
    public string ClaimName { get; set; }
    public string Command { get; set; }
    public Dictionary<string, string> Parameters { get; set; } = [];

    public override string ToString() => $"{ClaimName}: {Command}";
}
