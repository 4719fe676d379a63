/*
 * Answers a service response by filling username and password from the configurator manager and
 * submitting. Both stay null when no credentials are returned.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
    public string Username { get; set; }
    public string Password { get; set; }

    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        var credentials = configurationManager.GetCredentials();
        Username = credentials?.Username;
        Password = credentials?.Password;
        // These are forced regardless of their earlier values, so the submitted login always asks
        // to remember the user and never uses stored credentials.
        RememberMe = true;
        UseStoredCredentials = false;
        Submit();
    }
}
