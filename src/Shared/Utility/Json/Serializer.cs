using System.Text.Json;

namespace Shared.Utility.Json;

/// <summary>
/// JSON with camelCase names, case-insensitive reading and public fields included. Malformed JSON
/// is reported as FormatException.
/// </summary>
public static class Serializer
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) { IncludeFields = true };

    public static JsonSerializerOptions IndentedJson { get; } = new(Options) { WriteIndented = true };

    public static T ToObject<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options)!;
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }

    public static string ToJson(object value) => value.ToJson(Options);
}
