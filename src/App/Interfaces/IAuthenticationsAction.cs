namespace Shared.Client.App.Interfaces;

/// <summary>
/// A sign-in form that can remember the user and be filled by auto sign-in.
/// </summary>
public interface IAuthenticationsAction
{
    bool RememberMe { get; set; }
    bool UseStoredCredentials { get; set; }
    bool AutoLoginOngoing { get; set; }
}
