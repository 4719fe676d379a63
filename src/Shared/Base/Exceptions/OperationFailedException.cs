/*
 * Carries a message and the exception it wraps, with no other data.
 */
namespace Shared.Base.Exceptions;

public class OperationFailedException(string message, Exception inner) : Exception(message, inner)
{
}
