/*
 * Carries a message and the exception it wraps, with no other data.
 */
namespace Shared.Base.Exceptions;

public class InvalidDeviceClaimsException(string message, Exception inner) : Exception(message, inner)
{
}
