namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 412.
/// </summary>
public class HttpPreconditionFailedException(string message, string body) : HttpException(412, message, body)
{
}
