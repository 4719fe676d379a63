namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// An ErrorMessageException caused by a failed connection, which can be retried.
/// </summary>
public class IOErrorMessageException(string message) : ErrorMessageException(message)
{
}
