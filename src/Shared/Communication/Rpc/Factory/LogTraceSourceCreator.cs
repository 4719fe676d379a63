/*
 * Builds TraceSource instances whose output goes to Log instead of the default trace listeners:
 * warnings and worse become Log.Warn, everything else Log.Debug. The source level is fixed from
 * Log.IsDebugEnabled at creation, so turning on debug logging later does not widen an existing
 * source.
 */
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Communication.Rpc.Factory;

public static class LogTraceSourceCreator
{
    /// <summary>
    /// A trace source whose warnings and errors, and with debug logging everything, go to the log.
    /// </summary>
    public static TraceSource CreateDefaultTraceSource(string name)
    {
        var traceSource = new TraceSource(name, Log.IsDebugEnabled ? SourceLevels.All : SourceLevels.Warning);
        // Removes the default listener so events reach only the Log listener.
        traceSource.Listeners.Clear();
        traceSource.Listeners.Add(new LogTraceListener(name));
        return traceSource;
    }

    private class LogTraceListener(string name) : TraceListener
    {
        /// <summary>
        /// Partial writes are dropped; only whole lines and trace events are logged.
        /// </summary>
        public override void Write(string? message)
        {
        }

        public override void WriteLine(string? message) => Log.Debug($"[{name}] {message}");

        public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message)
        {
            // Critical, Error and Warning have the lowest TraceEventType values, so this test
            // catches exactly those.
            if (eventType <= TraceEventType.Warning)
            {
                Log.Warn($"[{name}] {message}");
            }
            else
            {
                Log.Debug($"[{name}] {message}");
            }
        }

        public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? format, params object?[]? args)
        {
            // Formats only when both format and arguments are present.
            TraceEvent(eventCache, source, eventType, id, args == null || format == null ? format : string.Format(format, args));
        }
    }
}
