// Stand-in for a Gateway: a TCP listener that speaks the control-packet framing of the client's
// VPN tunnel (READY on connect, PONG to PING, JSON-RPC in JSONRPC packets, zlib-compressed or not,
// fragments) and answers the requests login, update-tokens and unreachable-sites after checking
// the tokens against its Controller's signature, with the client's error codes when they fail.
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
    private readonly List<TcpClient> _connections = [];
    private TcpListener? _listener;
    private CancellationTokenSource? _stopping;

    public Gateway(GatewayConfig config, SiteConfig site, TokenIssuer tokens)
    {
        Name = config.Name;
        _site = site;
        _tokens = tokens;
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
        string? user = null;
        var fragments = new MemoryStream();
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
                        Answer(stream, Unpack(payload[0], payload[1..]), ref user);
                        break;
                    case Fragment:
                        fragments.Write(payload, 6, payload.Length - 6);
                        if (payload[2] == 0 && payload[3] == 0 && payload[4] == 0 && payload[5] == 0)
                        {
                            Answer(stream, Unpack(payload[1], fragments.ToArray()), ref user);
                            fragments.SetLength(0);
                        }

                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or EndOfStreamException)
        {
            Log($"client of '{user ?? "nobody"}' disconnected");
        }
    }

    /// <summary>
    /// Answers a JSON-RPC request; a login opens the session the other requests need.
    /// </summary>
    private void Answer(Stream stream, string message, ref string? user)
    {
        var request = JsonNode.Parse(message)!.AsObject();
        var method = (string?)request["method"];
        var parameters = request["params"] as JsonObject ?? [];
        (int Code, string Message)? error = method switch
        {
            "login" => CheckTokens(parameters, true, ref user),
            "update-tokens" or "unreachable-sites" when user == null => (NoSession, "NoSession"),
            "update-tokens" => CheckTokens(parameters, false, ref user),
            "unreachable-sites" => Report($"'{user}' reports unreachable sites: {parameters["sites"]?.ToJsonString()}"),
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
    }

    /// <summary>
    /// Null when the tokens given are ones the Controller signed, for this site and not expired;
    /// else the error that refuses them.
    /// </summary>
    private (int Code, string Message)? CheckTokens(JsonObject parameters, bool login, ref string? user)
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

            user = (string?)claims["username"];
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

            Log($"{(login ? "login" : "token update")} of '{user}' for site '{_site.Name}' with claims token " +
                $"{_tokens.Verify(claimsToken)?["tokenId"]} and entitlement token {entitlement["tokenId"]}");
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

    private void Log(string message)
    {
        lock (Events)
        {
            Events.Add(message);
        }

        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [gateway {Name}] {message}");
    }
}
