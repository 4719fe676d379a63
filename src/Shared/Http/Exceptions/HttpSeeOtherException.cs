namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 303.
/// </summary>
public class HttpSeeOtherException(string message, string body) : HttpException(303, message, body)
{
}
