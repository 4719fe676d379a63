namespace Shared.Http.Exceptions;

/// <summary>
/// An HTTP answer with an error status; Body is the answer's content.
/// </summary>
public class HttpException(int statusCode, string message, string body) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string Body { get; } = body;
}
