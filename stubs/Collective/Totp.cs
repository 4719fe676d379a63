// Stand-in for the Controller's one-time passwords: TOTP codes (RFC 6238: HMAC-SHA1, 30 s steps,
// 6 digits) from a secret that is handed out in Base32.
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Collective;

public static class Totp
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// The code of the 30 s step that the time falls in.
    /// </summary>
    public static string Code(byte[] secret, DateTime time)
    {
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, new DateTimeOffset(time).ToUnixTimeSeconds() / 30);
        var hash = HMACSHA1.HashData(secret, counter);
        var offset = hash[^1] & 0x0f;
        var value = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7fffffff) % 1_000_000;
        return value.ToString("D6");
    }

    /// <summary>
    /// True for the code of now or of the step before or after it.
    /// </summary>
    public static bool IsValid(byte[] secret, string? code) =>
        new[] { -30, 0, 30 }.Any(seconds => Code(secret, DateTime.UtcNow.AddSeconds(seconds)) == code);

    public static string ToBase32(byte[] data)
    {
        var text = new System.Text.StringBuilder();
        for (var bit = 0; bit < data.Length * 8; bit += 5)
        {
            var index = 0;
            for (var i = 0; i < 5; i++)
            {
                var position = bit + i;
                index = index << 1 | (position < data.Length * 8 ? data[position / 8] >> (7 - position % 8) & 1 : 0);
            }

            text.Append(Base32Alphabet[index]);
        }

        return text.ToString();
    }

    public static byte[] FromBase32(string text)
    {
        var data = new byte[text.Length * 5 / 8];
        for (var bit = 0; bit < data.Length * 8; bit++)
        {
            var value = Base32Alphabet.IndexOf(char.ToUpperInvariant(text[bit / 5])) >> (4 - bit % 5) & 1;
            data[bit / 8] |= (byte)(value << (7 - bit % 8));
        }

        return data;
    }
}
