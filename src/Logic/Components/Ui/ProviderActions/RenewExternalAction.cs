namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Fixed id, so only one renewal at an external identity provider can be asked for at a time.
/// </summary>
public class RenewExternalAction(string name) : RenewUserAction(FixedId, name)
{
    private const string FixedId = "renew-external";

    public override string Type => "renewExternal";
}
