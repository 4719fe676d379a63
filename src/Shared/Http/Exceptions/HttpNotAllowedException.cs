namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 405.
/// </summary>
public class HttpNotAllowedException(string message, string body) : HttpException(405, message, body)
{
}
