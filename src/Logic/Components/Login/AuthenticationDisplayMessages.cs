using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// The texts a sign-in shows for its failures.
/// </summary>
public class AuthenticationDisplayMessages
{
    public string AuthenticationFailed { get; init; } = DisplayMessages.AuthenticationFailed;
}
