// Stand-in for the servers a client talks to: the Controller's HTTPS REST API, answering from
// its configuration with tokens its TokenIssuer signs, and its sites' Gateways.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Collective;

public sealed class CollectiveServer : IDisposable
{
    private const int MaxApiVersion = 4;
    private const int PushSeconds = 60;
    private const int Fido2Seconds = 25;

    private readonly string _folder;
    private readonly CollectiveConfig _config;
    private readonly TokenIssuer _tokens;
    private readonly CertificateAuthority _authority;
    private readonly ExternalIdentityProviders _identityProviders;
    private readonly Dictionary<string, UserConfig> _userCertificates = [];
    private bool _closeConnections;
    private readonly WebApplication _app;
    private readonly List<Gateway> _gateways;
    private readonly ConcurrentDictionary<string, string> _otpSecrets = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _pushes = new();
    private readonly ConcurrentDictionary<string, string> _radiusStates = new();

    private CollectiveServer(string configPath, int port)
    {
        _folder = Path.GetDirectoryName(Path.GetFullPath(configPath))!;
        _config = CollectiveConfig.Load(configPath);
        _tokens = new TokenIssuer(_folder);
        _authority = new CertificateAuthority(_folder);
        _identityProviders = new ExternalIdentityProviders(_config, _folder);
        if (_config.IdentityProviders.Any(provider => provider.Type == "Certificate"))
        {
            _config.Users.ForEach(user =>
            {
                _userCertificates[_authority.UserCertificate(_folder, user.Username)] = user;
                if (user.CertificatePin != null)
                {
                    _userCertificates[_authority.UserCertificate(_folder, user.Username, user.CertificatePin)] = user;
                }
            });
        }
        _gateways = _config.Sites.SelectMany(site => site.Gateways.Select(gateway => new Gateway(gateway, site, _tokens, _config.IdentityProviders))).ToList();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
        {
            listen.Protocols = HttpProtocols.Http1;
            listen.UseHttps(https => https.ServerCertificateSelector = (_, _) => _authority.Server);
        }));
        _app = builder.Build();
        _app.Use(CheckApiVersion);
        _app.Use((context, next) =>
        {
            // After a move to the next CA, clients connect again and see the new certificate.
            if (_closeConnections)
            {
                context.Response.Headers.Connection = "close";
            }

            return next(context);
        });
        MapController();
        _identityProviders.Map(_app, () => Port);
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

    /// <summary>
    /// Has the Gateways send the notification (or one of them the request, whose answer it logs) to
    /// the clients of the user; the parameters are made from the claims token id of each. False when no
    /// client of the user is connected.
    /// </summary>
    public bool Notify(string username, string method, Func<string?, JsonObject> parameters, bool request = false) =>
        request
            ? _gateways.Any(gateway => gateway.Notify(username, method, parameters, true))
            : _gateways.Select(gateway => gateway.Notify(username, method, parameters)).ToList().Contains(true);

    /// <summary>
    /// Makes the next CA, which the Controller serves until a client has it.
    /// </summary>
    public void MakeNextCa()
    {
        _authority.MakeNextCa();
        Log("next CA made; it is served at /certificate-authority/ca/next");
    }

    /// <summary>
    /// Approves the push or the FIDO2 authenticator's touch the user's client waits for; false when
    /// none waits.
    /// </summary>
    public bool ApprovePush(string username) => _pushes.TryRemove(username, out var push) && push.TrySetResult();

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
        _app.MapGet("/certificate-authority/ca/next", () =>
        {
            if (_authority.NextCa is not { } next)
            {
                return Results.NotFound();
            }

            // Once a client has it, the server moves to a certificate the next CA signed.
            Task.Delay(2000).ContinueWith(_ =>
            {
                _authority.SwitchToNextCa();
                _closeConnections = true;
                Log("the server certificate is now signed by the next CA");
            });
            return Results.Json(new { certificate = next.ExportCertificatePem() });
        });
        _app.MapGet("/identity-providers/{name}", (string name) => ProviderAnswer(_config.IdentityProviders.Find(p => p.Name == name)));
        _app.MapGet("/identity-providers/by-id/{id:guid}", (Guid id) => ProviderAnswer(_config.IdentityProviders.Find(p => p.Id == id)));
        _app.MapPost("/authentication/", Authenticate);
        _app.MapGet("/authentication/refresh-token", (HttpContext context) =>
            WithUser(context, user => Results.Json(new { claimsToken = IssueClaimsToken(user) })));
        _app.MapGet("/authorization/", (HttpContext context) => WithUser(context, user => Authorize(context, user)));
        _app.MapPost("/certificate-authority/csr/client/", (HttpContext context, JsonObject body) => WithUser(context, user =>
            Results.Json(new { certificate = _authority.SignClientCertificate((string)body["publicKey"]!, $"CN={user.Username}") })));
        _app.MapPost("/authentication/otp/initialize/", (HttpContext context, JsonObject body) => WithUser(context, user =>
            InitializeOtp(user, _config.IdentityProviders.Find(p => p.Id.ToString() == (string?)body["providerId"])?.Type)));
        _app.MapPost("/authentication/on-boarding/otp/initialize/", (HttpContext context, JsonObject login) => SignedInUser(context, login) is { } user
            ? InitializeOtp(user, user.Mfa)
            : Refuse($"on-boarding of '{login["username"]}' refused", "Wrong user name or password."));
        _app.MapPost("/authentication/on-boarding/otp/", (HttpContext context, JsonObject login) => SignedInUser(context, login) is not { } user
            ? Results.Json(new { failureType = "Login", message = "Sign in again." }, statusCode: 401)
            : OtpValid(user, user.Mfa, (string?)login["otp"]?["otp"], (string?)login["otp"]?["state"])
                ? SignedIn(user, "on-boarding", login)
                : Refuse($"on-boarding OTP of '{user.Username}' refused", "Wrong code."));
        _app.MapPost("/authentication/otp/", (HttpContext context, JsonObject body) => WithUser(context, user => ValidateOtp(context, user, body)));
        _app.MapPost("/authentication/enter-password", (HttpContext context, JsonObject body) => WithUser(context, user =>
            (string?)body["password"] == user.Password || _identityProviders.CheckSamlResponse((string?)body["samlResponse"]) == user ||
            _identityProviders.CheckIdToken((string?)body["idToken"]) == user || SignedBy(body["signedData"], (string)body["claimSuffix"]!) == user
                ? AddClaim(context, user, "password", (string)body["claimSuffix"]!)
                : Refuse($"password of '{user.Username}' for '{body["claimSuffix"]}' refused", "Wrong password.")));
        _app.MapGet("/device-scripts/download", (HttpContext context) => WithUser(context, _ => Results.Json(new
        {
            data = context.Request.Query["name"].Where(name => _config.DeviceScripts.Contains(name!))
                .Select(name => new { name, content = File.ReadAllText(Path.Combine(_folder, name!)) })
        })));
        _app.MapPost("/logs/{id}", async (HttpContext context, string id) =>
        {
            var form = await context.Request.ReadFormAsync();
            return WithUser(context, user => StoreLogs(user, id, context.Request.Query["hostname"], form.Files[0]));
        });
        if (_config.ClientUpdatePackage is { } package)
        {
            _app.MapGet("/client-update/" + Path.GetFileName(package), () => Results.File(Path.Combine(_folder, package), "application/octet-stream"));
        }

        _app.MapPost("/authentication/logout/", (HttpContext context) => WithUser(context, user =>
        {
            Log($"'{user.Username}' signed out");
            return Results.Ok(new { });
        }));
    }

    private IResult ProviderAnswer(IdentityProviderConfig? provider) => provider == null
        ? Results.NotFound()
        : Results.Json(new { id = provider.Id, name = provider.Name, type = provider.Type, redirectUrl = ExternalIdentityProviders.RedirectUrl(provider, Port) });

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

        if (provider.Type == "Saml" && login["samlResponse"] == null)
        {
            // No answer of the identity provider yet: see there first.
            context.Response.Headers.Location = ExternalIdentityProviders.RedirectUrl(provider, Port);
            return Results.StatusCode(303);
        }

        var user = SignedInUser(context, login);
        if (user == null)
        {
            Log($"sign-in of '{login["username"]}' at '{provider.Name}' refused");
            return Results.Json(new { failureType = "Credentials", message = "Wrong user name or password." }, statusCode: 401);
        }

        if (user.Mfa != null && (string?)_tokens.Verify((string?)login["onBoardingCookie"])?["device"] != DeviceOf(user, login))
        {
            Log($"'{user.Username}' needs a second factor on device '{login["deviceId"]}'");
            return Results.Json(new { message = "A second factor is required.", otpRequired = true, otpMessage = "Enter your one-time code.", username = user.Username },
                statusCode: 412);
        }

        return SignedIn(user, provider.Name, login);
    }

    /// <summary>
    /// The user that the sign-in proves: by the identity provider's answer, the password, or (for a
    /// renewal without a password) the claims token of the bearer header.
    /// </summary>
    private UserConfig? SignedInUser(HttpContext context, JsonObject login)
    {
        var provider = _config.IdentityProviders.Find(p => p.Name == (string?)login["providerName"]);
        var user = provider?.Type switch
        {
            "Saml" => _identityProviders.CheckSamlResponse((string?)login["samlResponse"]),
            "Oidc" => _identityProviders.CheckIdToken((string?)login["idToken"]),
            "Certificate" => _userCertificates.GetValueOrDefault((string?)login["certificate"] ?? ""),
            _ => (string?)login["password"] == null ? UserOf(context) : null
        };
        return user ?? (provider?.Type is "Saml" or "Oidc" or "Certificate" ? null : _config.Users.Find(u => u.Username == (string?)login["username"] && u.Password == (string?)login["password"]));
    }

    /// <summary>
    /// The user whose issued certificate signed the data, where the data is for the claim suffix.
    /// </summary>
    private UserConfig? SignedBy(JsonNode? signedData, string suffix)
    {
        if (signedData == null)
        {
            return null;
        }

        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)signedData["certificate"]!));
            using var key = certificate.GetRSAPublicKey();
            var data = (string?)signedData["data"] ?? "";
            return data.StartsWith(suffix + ":") && key?.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String((string)signedData["signature"]!),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) == true
                ? _userCertificates.GetValueOrDefault(certificate.Thumbprint)
                : null;
        }
        catch (Exception e) when (e is ArgumentException or FormatException or CryptographicException)
        {
            return null;
        }
    }

    private static string DeviceOf(UserConfig user, JsonObject login) => $"{user.Username}@{login["deviceId"]}";

    /// <summary>
    /// The claims token of the user, and after a second factor the on-boarding cookie that spares
    /// the device the next one.
    /// </summary>
    private IResult SignedIn(UserConfig user, string how, JsonObject login)
    {
        Log($"'{user.Username}' signed in at '{how}' from device '{login["deviceId"]}'");
        return Results.Json(new
        {
            claimsToken = IssueClaimsToken(user),
            onDemandClaims = _config.OnDemandClaims,
            deviceScriptChecksums = _config.DeviceScripts.Select(name => new
            {
                name, checksum = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(_folder, name))))
            }),
            onBoardingCookie = how == "on-boarding"
                ? _tokens.Issue(new JsonObject { ["device"] = DeviceOf(user, login), ["expirationTime"] = DateTime.UtcNow.AddSeconds(_config.OnBoardingSeconds) })
                : null,
            dnsServers = _config.DnsServers,
            dnsSearchDomains = _config.DnsSearchDomains,
            inactivityTimeoutMinutes = _config.InactivityTimeoutMinutes,
            networkInactivityTimeoutEnabled = _config.NetworkInactivityTimeoutEnabled,
            passwordWarning = user.PasswordExpiresInDays is { } days
                ? new { message = $"Your password expires in {days} day(s).", expires = DateTime.UtcNow.AddDays(days).ToString("O") }
                : null
        });
    }

    /// <summary>
    /// A TOTP provider hands out the user's secret the first time; a push provider waits for the
    /// approval; a RADIUS provider hands out a new challenge each time; a FIDO2 provider a challenge
    /// for the authenticator.
    /// </summary>
    private IResult InitializeOtp(UserConfig user, string? kind)
    {
        switch (kind)
        {
            case "Totp" when !_otpSecrets.ContainsKey(user.Username):
                var secret = _otpSecrets[user.Username] = Totp.ToBase32(RandomNumberGenerator.GetBytes(20));
                Log($"OTP secret handed out to '{user.Username}'");
                return Results.Json(new
                {
                    type = "Secret", secret, inputType = "numeric",
                    otpAuthUrl = $"otpauth://totp/{Uri.EscapeDataString(_config.ProfileName)}:{user.Username}?secret={secret}"
                });
            case "Totp":
                return Results.Json(new { type = "Initialized", inputType = "numeric" });
            case "Push":
                return Results.Json(new { type = "Push", timeout = PushSeconds });
            case "Radius":
                var state = _radiusStates[user.Username] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                Log($"RADIUS challenge {state} for '{user.Username}'");
                return Results.Json(new { type = "RadiusChallenge", responseMessage = $"Enter the code sent to {user.Username}.", state, inputType = "numeric" });
            case "Fido2":
                return Results.Json(new { type = "Fido2", challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) });
            default:
                return Results.Json(new { message = "Unknown OTP provider." }, statusCode: 400);
        }
    }

    private IResult ValidateOtp(HttpContext context, UserConfig user, JsonObject body)
    {
        var suffix = (string)body["claimSuffix"]!;
        return OtpValid(user, _config.IdentityProviders.Find(p => p.Id.ToString() == (string?)body["providerId"])?.Type, (string?)body["otp"], (string?)body["state"])
            ? AddClaim(context, user, "otp", suffix)
            : Refuse($"OTP of '{user.Username}' for '{suffix}' refused", "Wrong code.");
    }

    /// <summary>
    /// A TOTP code computed from the user's secret, the user's RADIUS code with the state of the
    /// latest challenge, or a push or an authenticator's touch (with its PIN, where the user has
    /// one) approved in time.
    /// </summary>
    private bool OtpValid(UserConfig user, string? kind, string? code, string? state)
    {
        if (kind == "Fido2" && user.Fido2Pin != null && code != user.Fido2Pin)
        {
            return false;
        }

        if (kind is "Push" or "Fido2")
        {
            var push = _pushes[user.Username] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Log($"{kind} of '{user.Username}' waits: type 'approve {user.Username}'");
            return push.Task.Wait(TimeSpan.FromSeconds(kind == "Push" ? PushSeconds : Fido2Seconds));
        }

        return kind switch
        {
            "Totp" => _otpSecrets.TryGetValue(user.Username, out var secret) && Totp.IsValid(Totp.FromBase32(secret), code),
            "Radius" => state != null && _radiusStates.TryGetValue(user.Username, out var latest) && state == latest && code == user.RadiusCode,
            _ => false
        };
    }

    /// <summary>
    /// A new claims token for the user with the claims of the one in the bearer header and one more
    /// of the kind for the suffix.
    /// </summary>
    private IResult AddClaim(HttpContext context, UserConfig user, string kind, string suffix)
    {
        var claims = ClaimsOf(context);
        JsonObject Earned(string name) => claims?[name]?.DeepClone() as JsonObject ?? [];
        var (otp, password) = (Earned("otp"), Earned("password"));
        (kind == "otp" ? otp : password)[suffix] = DateTime.UtcNow;
        Log($"'{user.Username}' earned the {kind} claim for '{suffix}'");
        return Results.Json(new { claimsToken = IssueClaimsToken(user, otp, password) });
    }

    private static IResult Refuse(string log, string message)
    {
        Log(log);
        return Results.Json(new { message }, statusCode: 401);
    }

    /// <summary>
    /// Keeps the logs a client uploaded beside the config file.
    /// </summary>
    private IResult StoreLogs(UserConfig user, string id, string? hostname, IFormFile file)
    {
        var path = Path.Combine(_folder, $"logs-{id}.zip");
        using (var stored = File.Create(path))
        {
            file.CopyTo(stored);
        }

        Log($"logs '{id}' of '{user.Username}' from '{hostname}' stored: {file.Length} bytes in {path}");
        return Results.Ok(new { });
    }

    private IResult Authorize(HttpContext context, UserConfig user)
    {
        Log($"device claims of '{user.Username}': {Gateway.DeviceClaims(BearerOf(context)?["untrustedClaimsToken"])?.ToJsonString()}");
        var tokens = _config.Sites.Where(site => user.Sites.Contains(site.Name)).Select(site => IssueEntitlementToken(site)).ToList();
        Log($"'{user.Username}' authorized for {tokens.Count} site(s)");
        return Results.Json(new
        {
            entitlementTokens = tokens,
            clientSettings = _config.ClientSettings,
            profileSettings = user.ProfileSettings,
            messageOfTheDay = user.MessageOfTheDay,
            clientUpdateUrl = _config.ClientUpdatePackage is { } package ? $"https://localhost:{Port}/client-update/{Path.GetFileName(package)}" : null,
            forceClientUpdate = _config.ForceClientUpdate,
            helpUrl = _config.HelpUrl,
            trustedNetworkCheckDnsSuffix = _config.TrustedNetworkCheckDnsSuffix
        });
    }

    private string IssueClaimsToken(UserConfig user, JsonObject? otp = null, JsonObject? password = null) => _tokens.Issue(new JsonObject
    {
        ["tokenId"] = Guid.NewGuid().ToString(),
        ["username"] = user.Username,
        ["distinguishedName"] = $"CN={user.Username}",
        ["expirationTime"] = DateTime.UtcNow.AddSeconds(_config.ClaimsTokenSeconds),
        ["otp"] = otp,
        ["password"] = password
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
    private UserConfig? UserOf(HttpContext context) => ClaimsOf(context) is { } claims ? _config.Users.Find(u => u.Username == (string?)claims["username"]) : null;

    private JsonObject? ClaimsOf(HttpContext context) => _tokens.Verify((string?)BearerOf(context)?["claimsToken"]);

    /// <summary>
    /// The tokens of the bearer header.
    /// </summary>
    private static JsonNode? BearerOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        try
        {
            return header.StartsWith("Bearer ") ? JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(header[7..]))) : null;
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
