// Stand-in token issuer: claims and entitlement tokens as Base64url header.payload.signature,
// signed with an HMAC key kept in the stand-in's folder.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Collective;

public class TokenIssuer
{
    private readonly byte[] _key;

    public TokenIssuer(string folder)
    {
        var path = Path.Combine(folder, "token.key");
        if (!File.Exists(path))
        {
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
        }

        _key = File.ReadAllBytes(path);
    }

    public string Issue(JsonObject payload)
    {
        var signed = $"{Encode("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")}.{Encode(payload.ToJsonString())}";
        return $"{signed}.{Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(signed)))}";
    }

    /// <summary>
    /// The payload of a token this issuer signed that has not expired, else null.
    /// </summary>
    public JsonObject? Verify(string? token) => Verify(token, out var expired) is { } payload && !expired ? payload : null;

    /// <summary>
    /// The payload of a token this issuer signed, and whether it has expired; null when not signed
    /// here.
    /// </summary>
    public JsonObject? Verify(string? token, out bool expired)
    {
        expired = false;
        var parts = token?.Split('.') ?? [];
        if (parts.Length != 3)
        {
            return null;
        }

        try
        {
            var expected = HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes($"{parts[0]}.{parts[1]}"));
            if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url.DecodeFromChars(parts[2])))
            {
                return null;
            }

            var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!.AsObject();
            expired = payload["expirationTime"]!.GetValue<DateTime>() <= DateTime.UtcNow;
            return payload;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string Encode(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
}
