namespace Shared.Http;

public static class HttpResponseCode
{
    /// <summary>
    /// True for the statuses that mean the server refused what the user entered.
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode) => statusCode is 400 or 401 or 403;
}
