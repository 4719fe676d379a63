/*
 * Extension-method forms of the Serializer calls.
 */
using System.Text.Json;

namespace Shared.Utility.Json;

public static class SerializerExtensions
{
    public static T ToObject<T>(this string json) => Serializer.ToObject<T>(json);

    /// <summary>
    /// Serializes by the runtime type, so derived members are written; null becomes JSON null.
    /// </summary>
    public static string ToJson(this object value, JsonSerializerOptions options) => JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options);
}
