// Stand-in for a Gateway: a TCP listener that speaks the control-packet framing of the client's
// VPN tunnel (READY on connect, PONG to PING, JSON-RPC in JSONRPC packets, zlib-compressed or not,
// fragments) and answers the requests login, update-tokens and unreachable-sites after checking
// the tokens against its Controller's signature, with the client's error codes when they fail.
// An entitlement that requires something of the user is asked for with the matching notification
// and granted once the client's tokens carry the claim.
using System.Buffers.Text;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Collective;

public sealed class Gateway : IDisposable
{
    private const byte Ctrl = 250, Ready = 0, Ping = 2, Pong = 3, JsonRpc = 7, Fragment = 8, Zlib = 2;
    private const int NoSession = 0, ClaimsTokenInvalid = 3, EntitlementTokenInvalid = 4, ClaimsTokenExpired = 5, EntitlementTokenExpired = 6;

    private readonly SiteConfig _site;
    private readonly TokenIssuer _tokens;
    private readonly List<IdentityProviderConfig> _providers;
    private readonly List<TcpClient> _connections = [];
    private readonly List<(Stream Stream, Session Session)> _sessions = [];
    private TcpListener? _listener;
    private CancellationTokenSource? _stopping;

    public Gateway(GatewayConfig config, SiteConfig site, TokenIssuer tokens, List<IdentityProviderConfig> providers)
    {
        Name = config.Name;
        _site = site;
        _tokens = tokens;
        _providers = providers;
        Start(config.Port);
        config.Port = Port;
    }

    public string Name { get; }

    /// <summary>
    /// What the Gateway logged, oldest first.
    /// </summary>
    public List<string> Events { get; } = [];

    public int Port { get; private set; }

    /// <summary>
    /// Listens on 127.0.0.1 at the port; 0 picks a free one.
    /// </summary>
    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _stopping = new CancellationTokenSource();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync(_listener, _stopping.Token);
        Log($"listening on 127.0.0.1:{Port}");
    }

    /// <summary>
    /// Stops listening and drops the connected clients.
    /// </summary>
    public void Stop()
    {
        _stopping?.Cancel();
        _listener?.Stop();
        lock (_connections)
        {
            _connections.ForEach(connection => connection.Dispose());
            _connections.Clear();
        }

        Log("stopped");
    }

    public void Dispose() => Stop();

    private async Task AcceptAsync(TcpListener listener, CancellationToken stopping)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(stopping);
                lock (_connections)
                {
                    _connections.Add(client);
                }

                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or OperationCanceledException)
        {
        }
    }

    private void Serve(TcpClient client)
    {
        var stream = client.GetStream();
        var session = new Session();
        var fragments = new MemoryStream();
        lock (_sessions)
        {
            _sessions.Add((stream, session));
        }

        try
        {
            Send(stream, Ready, []);
            var header = new byte[4];
            while (true)
            {
                stream.ReadExactly(header);
                var payload = new byte[header[2] * 256 + header[3]];
                stream.ReadExactly(payload);
                switch (header[1])
                {
                    case Ping:
                        Send(stream, Pong, payload);
                        break;
                    case JsonRpc:
                        Answer(stream, Unpack(payload[0], payload[1..]), session);
                        break;
                    case Fragment:
                        fragments.Write(payload, 6, payload.Length - 6);
                        if (payload[2] == 0 && payload[3] == 0 && payload[4] == 0 && payload[5] == 0)
                        {
                            Answer(stream, Unpack(payload[1], fragments.ToArray()), session);
                            fragments.SetLength(0);
                        }

                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or EndOfStreamException)
        {
            Log($"client of '{session.User ?? "nobody"}' disconnected");
        }

        lock (_sessions)
        {
            _sessions.Remove((stream, session));
        }
    }

    /// <summary>
    /// Sends the notification, or the request, to the clients of the user, with parameters made from
    /// the claims token id each holds; false when none is connected.
    /// </summary>
    public bool Notify(string user, string method, Func<string?, JsonObject> parameters, bool request = false)
    {
        List<(Stream Stream, Session Session)> clients;
        lock (_sessions)
        {
            clients = _sessions.Where(client => client.Session.User == user).ToList();
        }

        foreach (var (stream, session) in clients)
        {
            var message = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters((string?)session.Claims?["tokenId"]) };
            if (request)
            {
                message["id"] = Guid.NewGuid().ToString();
            }

            SendJson(stream, message.ToJsonString());
            Log($"sent '{method}' to '{user}'");
        }

        return clients.Count > 0;
    }

    /// <summary>
    /// Answers a JSON-RPC request; a login opens the session the other requests need.
    /// </summary>
    private void Answer(Stream stream, string message, Session session)
    {
        var request = JsonNode.Parse(message)!.AsObject();
        var method = (string?)request["method"];
        var parameters = request["params"] as JsonObject ?? [];
        if (method == null)
        {
            Log($"'{session.User}' answered {request["id"]}: {(request["error"] ?? request["result"])?.ToJsonString() ?? "null"}");
            return;
        }

        (int Code, string Message)? error = method switch
        {
            "login" => CheckTokens(parameters, true, session),
            "update-tokens" or "unreachable-sites" when session.User == null => (NoSession, "NoSession"),
            "update-tokens" => CheckTokens(parameters, false, session),
            "unreachable-sites" => Report($"'{session.User}' reports unreachable sites: {parameters["sites"]?.ToJsonString()}"),
            _ => (-32601, $"Unknown method '{method}'.")
        };
        if (request["id"] is not { } id)
        {
            return;
        }

        var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
        if (error is { } refused)
        {
            answer["error"] = new JsonObject { ["code"] = refused.Code, ["message"] = refused.Message };
        }
        else
        {
            answer["result"] = true;
        }

        SendJson(stream, answer.ToJsonString());
        if (error == null && method is "login" && _site.Apps.Count > 0)
        {
            var apps = new JsonObject();
            _site.Apps.ForEach(app => apps[app.Id] = new JsonObject { ["name"] = app.Name, ["url"] = app.Url });
            SendJson(stream, new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "app-update", ["params"] = new JsonObject { ["apps"] = apps } }.ToJsonString());
            Log($"announced {_site.Apps.Count} app(s) to '{session.User}'");
        }

        if (error == null && method is "login" or "update-tokens")
        {
            Remedy(stream, session);
        }
    }

    /// <summary>
    /// Grants each entitlement whose requirement the client's tokens meet, and asks once for the
    /// others; a message needs only to be shown.
    /// </summary>
    private void Remedy(Stream stream, Session session)
    {
        foreach (var entitlement in _site.Entitlements.Where(entitlement => entitlement.Requires != null && !session.Granted.Contains(entitlement.Name)))
        {
            if (!Meets(session, entitlement) && entitlement.Requires != "claim" && session.Asked.Add(entitlement.Name))
            {
                var (method, parameters) = Notification(entitlement);
                SendJson(stream, new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters }.ToJsonString());
                Log($"asks '{session.User}' for {entitlement.Requires} before it grants '{entitlement.Name}'");
            }

            if (Meets(session, entitlement) || entitlement.Requires == "message")
            {
                session.Granted.Add(entitlement.Name);
                Log($"grants '{entitlement.Name}' to '{session.User}'");
            }
        }
    }

    /// <summary>
    /// The claims of a device claims token, which the client does not sign.
    /// </summary>
    public static JsonObject? DeviceClaims(JsonNode? token) =>
        (string?)token is { } text ? JsonNode.Parse(Base64Url.DecodeFromChars(text.Split('.')[1])) as JsonObject : null;

    private static bool Meets(Session session, EntitlementConfig entitlement)
    {
        bool Has(JsonObject? claims, string kind) => claims?[kind] is JsonObject earned && earned.ContainsKey(entitlement.Name);
        return entitlement.Requires switch
        {
            "otp" => Has(session.Claims, "otp"),
            "password" => Has(session.Claims, "password"),
            "oneOf" => Has(session.Claims, "otp") || Has(session.Claims, "password"),
            "reason" => Has(session.DeviceClaims, "reason"),
            "claim" => session.DeviceClaims?[entitlement.Claim!]?.ToString() == entitlement.Value,
            _ => false
        };
    }

    /// <summary>
    /// The notification that asks for the entitlement's requirement; the entitlement's name is the
    /// claim suffix.
    /// </summary>
    private (string Method, JsonObject Parameters) Notification(EntitlementConfig entitlement)
    {
        JsonObject Remedy(string type, string defaultMessage) => new()
        {
            ["type"] = type,
            ["actionIdentifier"] = $"{_site.Id}-{entitlement.Name}-{type}",
            ["message"] = entitlement.Message ?? defaultMessage,
            ["claimSuffix"] = entitlement.Name,
            ["displayName"] = entitlement.Name,
            ["providerId"] = type switch
            {
                "otp-authentication" => _providers.Find(provider => provider.Name == entitlement.Provider)?.Id.ToString(),
                "password-authentication" => _providers.Find(provider => provider.Type == "Credentials")?.Id.ToString(),
                _ => null
            }
        };

        var otp = Remedy("otp-authentication", $"'{entitlement.Name}' needs a second factor.");
        var password = Remedy("password-authentication", $"Enter your password for '{entitlement.Name}'.");
        return entitlement.Requires switch
        {
            "message" => ("display-message", Remedy("display-message", $"Access to '{entitlement.Name}' is logged.")),
            "reason" => ("reason", Remedy("reason", $"Why do you need '{entitlement.Name}'?")),
            "otp" => ("otp-authentication", otp),
            "password" => ("password-authentication", password),
            _ => ("remedy-actions-one-of", new JsonObject
            {
                ["groupId"] = $"{_site.Id}-{entitlement.Name}",
                ["displayName"] = entitlement.Name,
                ["actions"] = new JsonArray(otp, password)
            })
        };
    }

    /// <summary>
    /// Null when the tokens given are ones the Controller signed, for this site and not expired;
    /// else the error that refuses them.
    /// </summary>
    private (int Code, string Message)? CheckTokens(JsonObject parameters, bool login, Session session)
    {

        var claimsToken = (string?)parameters["claimsToken"];
        if (claimsToken != null || login)
        {
            var claims = _tokens.Verify(claimsToken, out var expired);
            if (claims == null || expired)
            {
                Log($"claims token refused ({(expired ? "expired" : "invalid")})");
                return claims == null ? (ClaimsTokenInvalid, "ClaimsTokenInvalid") : (ClaimsTokenExpired, "ClaimsTokenExpired");
            }

            session.User = (string?)claims["username"];
            session.Claims = claims;
        }

        var entitlementToken = (string?)parameters["entitlementToken"];
        if (entitlementToken != null || login)
        {
            var entitlement = _tokens.Verify(entitlementToken, out var expired);
            if (entitlement == null || (string?)entitlement["site"]?["name"] != _site.Name)
            {
                Log("entitlement token refused (invalid)");
                return (EntitlementTokenInvalid, "EntitlementTokenInvalid");
            }

            if (expired || RefuseAsExpired())
            {
                Log($"entitlement token {entitlement["tokenId"]} refused (expired)");
                return (EntitlementTokenExpired, "EntitlementTokenExpired");
            }

            Log($"{(login ? "login" : "token update")} of '{session.User}' for site '{_site.Name}' with claims token " +
                $"{_tokens.Verify(claimsToken)?["tokenId"]} and entitlement token {entitlement["tokenId"]}");
        }

        if (DeviceClaims(parameters["untrustedClaimsToken"]) is { } deviceClaims && deviceClaims.ToJsonString() != session.DeviceClaims?.ToJsonString())
        {
            session.DeviceClaims = deviceClaims;
            Log($"device claims of '{session.User}': {deviceClaims.ToJsonString()}");
        }

        return null;
    }

    private (int Code, string Message)? Report(string message)
    {
        Log(message);
        return null;
    }

    private bool RefuseAsExpired()
    {
        lock (_site)
        {
            return _site.RefuseEntitlementTokens-- > 0;
        }
    }

    private static string Unpack(byte compression, byte[] data)
    {
        if (compression != Zlib)
        {
            return Encoding.UTF8.GetString(data);
        }

        using var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
        using var text = new StreamReader(zlib, Encoding.UTF8);
        return text.ReadToEnd();
    }

    /// <summary>
    /// A JSON message, compressed when long and cut into fragments when too long for one packet.
    /// </summary>
    private static void SendJson(Stream stream, string json)
    {
        var data = Encoding.UTF8.GetBytes(json);
        var compression = (byte)0;
        if (data.Length > 100)
        {
            using var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal))
            {
                zlib.Write(data);
            }

            data = packed.ToArray();
            compression = Zlib;
        }

        if (data.Length + 1 <= ushort.MaxValue)
        {
            Send(stream, JsonRpc, [compression, .. data]);
            return;
        }

        for (var position = 0; position < data.Length; position += ushort.MaxValue - 6)
        {
            var length = Math.Min(ushort.MaxValue - 6, data.Length - position);
            var remaining = data.Length - position - length;
            Send(stream, Fragment, [JsonRpc, compression, (byte)(remaining >> 24), (byte)(remaining >> 16), (byte)(remaining >> 8), (byte)remaining, .. data.AsSpan(position, length)]);
        }
    }

    private static void Send(Stream stream, byte subtype, byte[] payload)
    {
        lock (stream)
        {
            stream.Write([Ctrl, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload]);
        }
    }

    /// <summary>
    /// What the Gateway knows of one client: its user, the claims of its latest tokens, and the
    /// entitlements it asked for and granted.
    /// </summary>
    private sealed class Session
    {
        public string? User { get; set; }
        public JsonObject? Claims { get; set; }
        public JsonObject? DeviceClaims { get; set; }
        public HashSet<string> Asked { get; } = [];
        public HashSet<string> Granted { get; } = [];
    }

    private void Log(string message)
    {
        lock (Events)
        {
            Events.Add(message);
        }

        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [gateway {Name}] {message}");
    }
}
