namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 401.
/// </summary>
public class HttpUnauthorizedException(string message, string body) : HttpException(401, message, body)
{
}
