namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 404.
/// </summary>
public class HttpNotFoundException(string message, string body) : HttpException(404, message, body)
{
}
