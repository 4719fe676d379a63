namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Fixed id, so only one password renewal prompt can exist at a time.
/// </summary>
public class RenewCredentialsAction(string name) : RenewUserAction(FixedId, name)
{
    private const string FixedId = "renew-credentials";

    public string Password { get; set; }

    public override string Type => "renewCredentials";
}
