/*
 * Creates a profile configuration update action with a fixed id and no message, source or group.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ProfileConfigurationUpdateAction : UserAction
{
    public override string Type => "profileConfigurationUpdate";

    private const string FixedId = "profile-configuration-update";

    public ProfileConfigurationUpdateAction() : base(FixedId, null, null, null)
    {
    }
}
