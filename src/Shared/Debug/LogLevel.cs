namespace Shared.Debug;

/// <summary>
/// Log levels; the numbers are shared with the native proxy's log callback.
/// </summary>
public enum LogLevel
{
    Trace = 0,
    Dump = 1,
    Debug = 2,
    Info = 3,
    Warn = 4,
    Error = 5,
    Fatal = 6
}
