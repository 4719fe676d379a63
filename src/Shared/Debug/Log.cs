/*
 * Writes timestamped lines to standard error and, after SetFile, also appends them to a file,
 * dropping any line below Level.
 */
namespace Shared.Debug;

/// <summary>
/// Writes each line at or above Level to standard error and, once SetFile was called, to the log
/// file.
/// </summary>
public static class Log
{
    /// <summary>
    /// Serializes console and file writes so lines from different threads don't interleave.
    /// </summary>
    private static readonly object WriteLock = new();

    public static LogLevel Level { get; set; } = LogLevel.Info;

    public static string? FilePath { get; private set; }

    /// <summary>
    /// True at Trace, Dump and Debug.
    /// </summary>
    public static bool IsDebugEnabled => Level <= LogLevel.Debug;

    public static void SetFile(string filePath)
    {
        // Creates only the directory; the file appears on the first appended line.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        FilePath = filePath;
    }

    public static void Trace(string message) => Write(LogLevel.Trace, message);
    public static void Dump(string message) => Write(LogLevel.Dump, message);
    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warn, message);
    public static void Error(string message) => Write(LogLevel.Error, message);
    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel level, string message)
    {
        // With Level Info (3), Debug (2) is dropped and Warn (4) is written.
        if (level < Level)
        {
            return;
        }

        // Level names are padded to five characters so messages line up.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} [{Environment.CurrentManagedThreadId}] {message}";
        lock (WriteLock)
        {
            Console.Error.WriteLine(line);
            if (FilePath != null)
            {
                // Opens and closes the file for each line.
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
        }
    }
}
