/*
 * Takes no arguments: its message is fixed and it has no inner exception.
 */
namespace Shared.Base.Exceptions;

public class SessionNotFoundException() : Exception("The gateway has no session for this client.")
{
}
