/*
 * A password expiry notice, shown as a prompt the user can dismiss.
 */
namespace Shared.Client.Logic.Components.UserAction.Interfaces;

public class PasswordWarningConsumable(string message, string expires) : IConsumable
{
    public string Message { get; } = message;
    public string Expires { get; } = expires;
}
