namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 500.
/// </summary>
public class HttpInternalServerError(string message, string body) : HttpException(500, message, body)
{
}
