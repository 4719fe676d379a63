/*
 * Implementers expose one read-only flag, RememberMe, and nothing else.
 */
namespace Shared.Client.Logic.IdentityProviders.Interfaces;

public interface IRememberMe
{
    bool RememberMe { get; }
}
