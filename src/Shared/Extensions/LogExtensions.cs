namespace Shared.Extensions;

public static class LogExtensions
{
    /// <summary>
    /// Prefixes a log message with the name of the instance that writes it.
    /// </summary>
    public static string CreateCallerLog(this string debugName, string message) => $"[{debugName}] {message}";
}
