// Stand-in for the external identity providers a Controller trusts: a sign-in form for the users
// of the config, then a SAML response (an assertion with the user name, signed as XML with a key
// kept in the stand-in's folder) or an OIDC authorization code (with PKCE), a token endpoint for
// the ID token (a JWT signed with the same key) and refresh tokens, and the checks the Controller
// makes of what a client brings back.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;

namespace Collective;

public class ExternalIdentityProviders
{
    private readonly CollectiveConfig _config;
    private readonly RSA _key = RSA.Create();
    private readonly ConcurrentDictionary<string, (UserConfig User, string Challenge)> _codes = new();
    private readonly ConcurrentDictionary<string, UserConfig> _refreshTokens = new();

    public ExternalIdentityProviders(CollectiveConfig config, string folder)
    {
        _config = config;
        var path = Path.Combine(folder, "idp.key");
        if (!File.Exists(path))
        {
            File.WriteAllText(path, RSA.Create(2048).ExportRSAPrivateKeyPem());
        }

        _key.ImportFromPem(File.ReadAllText(path));
    }

    /// <summary>
    /// Where a client sends the user to sign in at the provider: the SAML sign-in page, or the
    /// OIDC issuer, whose discovery document names its endpoints.
    /// </summary>
    public static string? RedirectUrl(IdentityProviderConfig provider, int port) => provider.Type switch
    {
        "Saml" => $"https://localhost:{port}/saml/{provider.Name}",
        "Oidc" => $"https://localhost:{port}/oidc/{provider.Name}",
        _ => null
    };

    public void Map(WebApplication app, Func<int> port)
    {
        app.MapGet("/saml/{name}", (string name, string returnUrl) => Form($"/saml/{name}", new() { ["returnUrl"] = returnUrl }, null));
        app.MapPost("/saml/{name}", async (string name, HttpRequest request) => SignIn(await request.ReadFormAsync(), $"/saml/{name}", ["returnUrl"], (user, form) =>
            $"{form["returnUrl"]}{Separator(form["returnUrl"]!)}SAMLResponse={Uri.EscapeDataString(SamlResponse(user))}"));
        app.MapGet("/oidc/{name}/.well-known/openid-configuration", (string name) => Results.Json(new JsonObject
        {
            ["issuer"] = $"https://localhost:{port()}/oidc/{name}",
            ["authorization_endpoint"] = $"https://localhost:{port()}/oidc/{name}/authorize",
            ["token_endpoint"] = $"https://localhost:{port()}/oidc/{name}/token"
        }));
        app.MapGet("/oidc/{name}/authorize", (string name, HttpRequest request) => Form($"/oidc/{name}/authorize",
            new[] { "redirect_uri", "state", "code_challenge" }.ToDictionary(key => key, key => (string)request.Query[key]!), null));
        app.MapPost("/oidc/{name}/authorize", async (string name, HttpRequest request) => SignIn(await request.ReadFormAsync(), $"/oidc/{name}/authorize",
            ["redirect_uri", "state", "code_challenge"], (user, form) =>
            {
                var code = Guid.NewGuid().ToString("N");
                _codes[code] = (user, form["code_challenge"]!);
                return $"{form["redirect_uri"]}{Separator(form["redirect_uri"]!)}code={code}&state={Uri.EscapeDataString(form["state"]!)}";
            }));
        app.MapPost("/oidc/{name}/token", async (string name, HttpRequest request) => Token(await request.ReadFormAsync(), $"https://localhost:{port()}/oidc/{name}"));
    }

    /// <summary>
    /// The user whose SAML response this stand-in signed, else null.
    /// </summary>
    public UserConfig? CheckSamlResponse(string? samlResponse)
    {
        try
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(samlResponse ?? "")));
            var signed = new SignedXml(document);
            signed.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
            return signed.CheckSignature(_key) ? _config.Users.Find(u => u.Username == document.GetElementsByTagName("saml:NameID")[0]?.InnerText) : null;
        }
        catch (Exception e) when (e is FormatException or XmlException or CryptographicException or NullReferenceException or InvalidCastException)
        {
            return null;
        }
    }

    /// <summary>
    /// The user of an ID token this stand-in signed that has not expired, else null.
    /// </summary>
    public UserConfig? CheckIdToken(string? idToken)
    {
        var parts = idToken?.Split('.') ?? [];
        try
        {
            if (parts.Length != 3 || !_key.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), Base64Url.DecodeFromChars(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }

            var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!;
            return DateTimeOffset.FromUnixTimeSeconds((long)payload["exp"]!) > DateTimeOffset.UtcNow
                ? _config.Users.Find(u => u.Username == (string?)payload["preferred_username"])
                : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string Separator(string url) => url.Contains('?') ? "&" : "?";

    /// <summary>
    /// The sign-in page; the hidden fields carry the client's request through the post.
    /// </summary>
    private static IResult Form(string action, Dictionary<string, string> hidden, string? error) => Results.Content(
        $"<html><body><form method=\"post\" action=\"{action}\">{(error == null ? "" : $"<p>{error}</p>")}" +
        string.Concat(hidden.Select(field => $"<input type=\"hidden\" name=\"{field.Key}\" value=\"{WebUtility.HtmlEncode(field.Value)}\">")) +
        "<input name=\"username\"><input name=\"password\" type=\"password\"><button>Sign in</button></form></body></html>", "text/html");

    /// <summary>
    /// A configured user's name and password send the browser back to the client with the answer;
    /// anything else shows the form again.
    /// </summary>
    private IResult SignIn(IFormCollection form, string action, string[] fields, Func<UserConfig, IFormCollection, string> answer)
    {
        var user = _config.Users.Find(u => u.Username == form["username"] && u.Password == form["password"]);
        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [identity provider] sign-in of '{form["username"]}' at {action} {(user == null ? "refused" : "accepted")}");
        return user == null
            ? Form(action, fields.ToDictionary(field => field, field => (string)form[field]!), "Wrong user name or password.")
            : Results.Redirect(answer(user, form));
    }

    private string SamlResponse(UserConfig user)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml($"<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" ID=\"_{Guid.NewGuid():N}\" IssueInstant=\"{DateTime.UtcNow:O}\">" +
                         "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\"><saml:Subject>" +
                         $"<saml:NameID>{WebUtility.HtmlEncode(user.Username)}</saml:NameID></saml:Subject></saml:Assertion></samlp:Response>");
        var signed = new SignedXml(document) { SigningKey = _key };
        var reference = new Reference("");
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signed.AddReference(reference);
        signed.ComputeSignature();
        document.DocumentElement!.AppendChild(document.ImportNode(signed.GetXml(), true));
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(document.OuterXml));
    }

    /// <summary>
    /// Trades an authorization code whose PKCE verifier matches, or a refresh token, for an ID token
    /// and a refresh token.
    /// </summary>
    private IResult Token(IFormCollection form, string issuer)
    {
        UserConfig? user = null;
        if (form["grant_type"] == "authorization_code" && _codes.TryRemove((string)form["code"]!, out var code) &&
            Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes((string)form["code_verifier"]!))) == code.Challenge)
        {
            user = code.User;
        }
        else if (form["grant_type"] == "refresh_token")
        {
            _refreshTokens.TryGetValue((string)form["refresh_token"]!, out user);
        }

        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [identity provider] {form["grant_type"]} grant {(user == null ? "refused" : $"for '{user.Username}'")}");
        if (user == null)
        {
            return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
        }

        var refreshToken = form["grant_type"] == "refresh_token" ? (string)form["refresh_token"]! : Guid.NewGuid().ToString("N");
        _refreshTokens[refreshToken] = user;
        var header = Base64Url.EncodeToString("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"u8);
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["iss"] = issuer, ["sub"] = user.Username, ["preferred_username"] = user.Username, ["aud"] = "sdp-client",
            ["exp"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()
        }.ToJsonString()));
        var signature = Base64Url.EncodeToString(_key.SignData(Encoding.ASCII.GetBytes($"{header}.{payload}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return Results.Json(new { id_token = $"{header}.{payload}.{signature}", refresh_token = refreshToken, token_type = "Bearer" });
    }
}
