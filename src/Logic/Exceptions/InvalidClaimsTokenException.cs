/*
 * Thrown with its message when a claims token is invalid.
 */
namespace Shared.Client.Logic.Exceptions;

public class InvalidClaimsTokenException(string message) : Exception(message)
{
}
