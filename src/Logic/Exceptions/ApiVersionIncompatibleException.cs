/*
 * Failure from an incompatible API version, carrying the underlying exception.
 */
namespace Shared.Client.Logic.Exceptions;

public class ApiVersionIncompatibleException(string message, Exception inner) : Exception(message, inner)
{
}
