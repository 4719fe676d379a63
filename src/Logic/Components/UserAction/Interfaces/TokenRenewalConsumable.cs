namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The claims token must be renewed with the user; onRenewalRequired starts the renewal once the
/// user has signed in again.
/// </summary>
public class TokenRenewalConsumable(System.Action onRenewalRequired) : IConsumable
{
    public System.Action OnRenewalRequired { get; } = onRenewalRequired;
}
