// Stand-in for the servers a client talks to: the Controller's HTTPS REST API, answering from
// its configuration with tokens its TokenIssuer signs, and its sites' Gateways.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Collective;

public sealed class CollectiveServer : IDisposable
{
    private const int MaxApiVersion = 4;

    private readonly CollectiveConfig _config;
    private readonly TokenIssuer _tokens;
    private readonly CertificateAuthority _authority;
    private readonly WebApplication _app;
    private readonly List<Gateway> _gateways;

    private CollectiveServer(string configPath, int port)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(configPath))!;
        _config = CollectiveConfig.Load(configPath);
        _tokens = new TokenIssuer(folder);
        _authority = new CertificateAuthority(folder);
        _gateways = _config.Sites.SelectMany(site => site.Gateways.Select(gateway => new Gateway(gateway, site, _tokens))).ToList();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
        {
            listen.Protocols = HttpProtocols.Http1;
            listen.UseHttps(_authority.Server);
        }));
        _app = builder.Build();
        _app.Use(CheckApiVersion);
        MapController();
        _app.StartAsync().Wait();
        Port = new Uri(_app.Urls.First()).Port;
    }

    public int Port { get; }

    /// <summary>
    /// The profile link of this Controller, for its first identity provider.
    /// </summary>
    public string Link => $"sdp://localhost:{Port}/?caFingerprint={_authority.CaFingerprint}" +
                          $"&identityProvider={Uri.EscapeDataString(_config.IdentityProviders.First().Name)}" +
                          $"&profileName={Uri.EscapeDataString(_config.ProfileName)}";

    public static CollectiveServer Start(string configPath, int port) => new(configPath, port);

    /// <summary>
    /// The Gateway with the name; stopping it drops its clients until it starts again.
    /// </summary>
    public Gateway GetGateway(string name) => _gateways.Single(gateway => gateway.Name == name);

    private async Task CheckApiVersion(HttpContext context, RequestDelegate next)
    {
        var accept = context.Request.Headers.Accept.ToString();
        var index = accept.IndexOf("version=", StringComparison.Ordinal);
        if (index >= 0 && int.TryParse(accept[(index + 8)..].Split(';', ',')[0], out var version) && version > MaxApiVersion)
        {
            await Results.Json(new { message = $"API version {version} is not supported.", maxVersion = MaxApiVersion }, statusCode: 406).ExecuteAsync(context);
            return;
        }

        await next(context);
    }

    private void MapController()
    {
        _app.MapGet("/certificate-authority/ca/", () => Results.Json(new { certificate = _authority.CaPem }));
        _app.MapGet("/certificate-authority/ca/next", () => Results.NotFound());
        _app.MapGet("/identity-providers/{name}", (string name) => ProviderAnswer(_config.IdentityProviders.Find(p => p.Name == name)));
        _app.MapGet("/identity-providers/by-id/{id:guid}", (Guid id) => ProviderAnswer(_config.IdentityProviders.Find(p => p.Id == id)));
        _app.MapPost("/authentication/", Authenticate);
        _app.MapGet("/authentication/refresh-token", (HttpContext context) =>
            WithUser(context, user => Results.Json(new { claimsToken = IssueClaimsToken(user) })));
        _app.MapGet("/authorization/", (HttpContext context) => WithUser(context, Authorize));
        _app.MapPost("/certificate-authority/csr/client/", (HttpContext context, JsonObject body) => WithUser(context, user =>
            Results.Json(new { certificate = _authority.SignClientCertificate((string)body["publicKey"]!, $"CN={user.Username}") })));
        _app.MapPost("/authentication/logout/", (HttpContext context) => WithUser(context, user =>
        {
            Log($"'{user.Username}' signed out");
            return Results.Ok(new { });
        }));
    }

    private static IResult ProviderAnswer(IdentityProviderConfig? provider) => provider == null
        ? Results.NotFound()
        : Results.Json(new { id = provider.Id, name = provider.Name, type = provider.Type });

    /// <summary>
    /// Signs in with the provider's credentials, or again for the user of a valid claims token.
    /// </summary>
    private IResult Authenticate(HttpContext context, JsonObject login)
    {
        var provider = _config.IdentityProviders.Find(p => p.Name == (string?)login["providerName"]);
        if (provider == null)
        {
            return Results.Json(new { message = "Unknown identity provider." }, statusCode: 400);
        }

        var user = (string?)login["password"] == null ? UserOf(context) : null;
        user ??= _config.Users.Find(u => u.Username == (string?)login["username"] && u.Password == (string?)login["password"]);
        if (user == null)
        {
            Log($"sign-in of '{login["username"]}' at '{provider.Name}' refused");
            return Results.Json(new { failureType = "Credentials", message = "Wrong user name or password." }, statusCode: 401);
        }

        Log($"'{user.Username}' signed in at '{provider.Name}' from device '{login["deviceId"]}'");
        return Results.Json(new
        {
            claimsToken = IssueClaimsToken(user),
            dnsServers = _config.DnsServers,
            dnsSearchDomains = _config.DnsSearchDomains
        });
    }

    private IResult Authorize(UserConfig user)
    {
        var tokens = _config.Sites.Where(site => user.Sites.Contains(site.Name)).Select(site => IssueEntitlementToken(site)).ToList();
        Log($"'{user.Username}' authorized for {tokens.Count} site(s)");
        return Results.Json(new
        {
            entitlementTokens = tokens,
            clientSettings = _config.ClientSettings,
            profileSettings = _config.ProfileSettings,
            messageOfTheDay = _config.MessageOfTheDay,
            helpUrl = _config.HelpUrl
        });
    }

    private string IssueClaimsToken(UserConfig user) => _tokens.Issue(new JsonObject
    {
        ["tokenId"] = Guid.NewGuid().ToString(),
        ["username"] = user.Username,
        ["distinguishedName"] = $"CN={user.Username}",
        ["expirationTime"] = DateTime.UtcNow.AddSeconds(_config.ClaimsTokenSeconds)
    });

    private string IssueEntitlementToken(SiteConfig site) => _tokens.Issue(new JsonObject
    {
        ["tokenId"] = Guid.NewGuid().ToString(),
        ["expirationTime"] = DateTime.UtcNow.AddSeconds(_config.EntitlementTokenSeconds),
        ["allocatedIpv4"] = site.AllocatedIpv4,
        ["site"] = new JsonObject
        {
            ["id"] = site.Id,
            ["name"] = site.Name,
            ["shortName"] = site.ShortName,
            ["description"] = site.Description,
            ["apiVersion"] = MaxApiVersion,
            ["routes"] = JsonSerializer.SerializeToNode(site.Routes),
            ["gateways"] = JsonSerializer.SerializeToNode(site.Gateways.Select(gateway => new
            {
                name = gateway.Name, host = $"127.0.0.1:{gateway.Port}", vpnProtocol = 0, weight = gateway.Weight
            }))
        },
        ["entitlements"] = JsonSerializer.SerializeToNode(site.Entitlements, CollectiveConfig.Json)
    });

    private IResult WithUser(HttpContext context, Func<UserConfig, IResult> answer)
    {
        var user = UserOf(context);
        return user == null ? Results.Json(new { message = "Invalid claims token." }, statusCode: 401) : answer(user);
    }

    /// <summary>
    /// The user of the claims token in the bearer header, if this Controller signed it and it is
    /// still valid.
    /// </summary>
    private UserConfig? UserOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer "))
        {
            return null;
        }

        try
        {
            var bearer = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(header[7..])));
            var claims = _tokens.Verify((string?)bearer?["claimsToken"]);
            return claims == null ? null : _config.Users.Find(u => u.Username == (string?)claims["username"]);
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    private static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [controller] {message}");

    public void Dispose()
    {
        _gateways.ForEach(gateway => gateway.Dispose());
        _app.StopAsync().Wait();
    }
}
