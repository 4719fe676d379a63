/*
 * Starts the client host from the command line and blocks until it stops, turning Ctrl+C and
 * SIGTERM into an orderly stop.
 */
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Shared.Client.App;

public static class Program
{
    /// <summary>
    /// Arguments: the data folder and the port the UI connects to on 127.0.0.1 (0 picks a free one).
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[1], out var uiPort))
        {
            Console.Error.WriteLine("Usage: Shared.Client <data folder> <UI port>");
            // Exit code 2 marks wrong usage; 0 marks a normal stop.
            return 2;
        }

        // The level name is matched ignoring case; an absent or unknown value keeps the default
        // level.
        if (Environment.GetEnvironmentVariable("CLIENT_LOG_LEVEL") is { } level && Enum.TryParse<LogLevel>(level, true, out var logLevel))
        {
            Log.Level = logLevel;
        }

        var host = ClientHost.Start(args[0], uiPort);
        // Printed so that a caller that passed 0 learns the chosen port.
        Console.WriteLine($"UI port: {host.UiPort}");
        // Setting Cancel keeps the runtime from ending the process at once, so Main returns only
        // after host.Stopped is set.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            host.Stop();
        };
        // The using keeps the SIGTERM handler registered until Main returns.
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal =>
        {
            signal.Cancel = true;
            host.Stop();
        });
        host.Stopped.Wait();
        return 0;
    }
}
