/*
 * Incoming sign-in payload with username and password, plus remember-me and use-stored-credentials
 * flags.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCredentialsContract
{
    public string Username { get; set; }
    public string Password { get; set; }
    public bool RememberMe { get; set; }
    public bool UseStoredCredentials { get; set; }
}
