namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 402.
/// </summary>
public class HttpLicenseException(string message, string body) : HttpException(402, message, body)
{
}
