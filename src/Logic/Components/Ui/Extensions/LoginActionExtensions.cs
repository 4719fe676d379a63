using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class LoginActionExtensions
{
    /// <summary>
    /// Marks an authenticating login form as being filled by auto sign-in; other forms ignore it.
    /// </summary>
    public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
    {
        if (action is AuthenticationLoginAction authenticationLoginAction)
        {
            authenticationLoginAction.AutoLoginOngoing = autoLoginOngoing;
        }
    }
}
