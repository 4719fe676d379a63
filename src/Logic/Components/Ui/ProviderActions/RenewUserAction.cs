namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to sign in again for Name before the session's token runs out.
/// </summary>
public abstract class RenewUserAction(string id, string name) : UserAction(id, null, name, null)
{
    public string Name { get; } = name;
}
