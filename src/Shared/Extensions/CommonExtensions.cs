using Shared.Debug;

namespace Shared.Extensions;

public static class CommonExtensions
{
    /// <summary>
    /// True when one of the suffixes equals the trusted suffix, ignoring case and a trailing dot.
    /// An empty trusted suffix never matches.
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string? trustedDnsSuffix, bool logWhatYouFind)
    {
        if (string.IsNullOrEmpty(trustedDnsSuffix))
        {
            return false;
        }

        var trusted = trustedDnsSuffix.TrimEnd('.');
        var match = dnsSuffixes.FirstOrDefault(suffix => string.Equals(suffix.TrimEnd('.'), trusted, StringComparison.OrdinalIgnoreCase));
        if (logWhatYouFind)
        {
            Log.Info(match != null ? $"Trusted DNS suffix '{trusted}' found." : $"Trusted DNS suffix '{trusted}' not found.");
        }

        return match != null;
    }

    /// <summary>
    /// A hash of the characters that is the same in every process, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string value)
    {
        unchecked
        {
            var hash = 23;
            foreach (var c in value)
            {
                hash = hash * 31 + c;
            }

            return hash;
        }
    }

    /// <summary>
    /// The message followed by the messages of its inner exceptions.
    /// </summary>
    public static string GetMessage(this Exception exception)
    {
        var message = exception.Message;
        for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
        {
            message += " -> " + inner.Message;
        }

        return message;
    }

    public static string PrintClassName(this object value) => value.GetType().Name;

    public static string ToArrayString<T>(this IEnumerable<T> items) => items == null ? "" : string.Join(", ", items);

    public static string ToQuotedArrayString<T>(this IEnumerable<T> items) => items == null ? "" : string.Join(", ", items.Select(item => $"'{item}'"));
}
