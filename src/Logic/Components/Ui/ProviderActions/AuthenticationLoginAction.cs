/*
 * Adds remember-me, stored-credential and auto-login flags to the login action base that the
 * certificate, credentials and external login actions build on.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
{
    public bool RememberMe { get; set; }
    public bool UseStoredCredentials { get; set; }
    public bool AutoLoginOngoing { get; set; }
}
