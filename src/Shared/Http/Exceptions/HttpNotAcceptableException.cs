namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 406.
/// </summary>
public class HttpNotAcceptableException(string message, string body) : HttpException(406, message, body)
{
}
