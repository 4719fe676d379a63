using System.Net;
using System.Text.RegularExpressions;

namespace Shared.Client.Tests.Support;

/// <summary>
/// Plays the browser for a sign-in link: posts the identity provider's form and follows its
/// redirect to the client's return address.
/// </summary>
public static class Browser
{
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
    });

    /// <summary>
    /// The address the provider sends the browser back to, or null when it shows its form again.
    /// </summary>
    public static string? SignIn(string link, string password)
    {
        var page = Http.GetStringAsync(link).Result;
        var fields = Regex.Matches(page, "type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\"")
            .ToDictionary(field => field.Groups[1].Value, field => WebUtility.HtmlDecode(field.Groups[2].Value));
        fields["username"] = TestCollective.Username;
        fields["password"] = password;
        var action = new Uri(new Uri(link), Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value);
        using var answer = Http.PostAsync(action, new FormUrlEncodedContent(fields)).Result;
        return answer.Headers.Location?.ToString();
    }

    public static void Open(string url) => Http.GetStringAsync(url).Wait();
}
