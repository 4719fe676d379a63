// Stand-in for a Controller and its Gateways; see CollectiveServer.
using System.Runtime.InteropServices;

namespace Collective;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine("Usage: Collective <config file> <Controller port>");
            return 2;
        }

        using var server = CollectiveServer.Start(args[0], port);
        Console.WriteLine($"Controller on https://localhost:{server.Port}/");
        Console.WriteLine($"Profile link: {server.Link}");
        Console.WriteLine("Commands: 'stop <gateway>', 'start <gateway>', 'approve <user>', 'quit'.");
        var stopped = new ManualResetEventSlim();
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal =>
        {
            signal.Cancel = true;
            stopped.Set();
        });
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stopped.Set();
        };
        new Thread(() => RunCommands(server, stopped)) { IsBackground = true }.Start();
        stopped.Wait();
        return 0;
    }

    private static void RunCommands(CollectiveServer server, ManualResetEventSlim stopped)
    {
        while (Console.ReadLine() is { } line)
        {
            var words = line.Split(' ', 2, StringSplitOptions.TrimEntries);
            try
            {
                var gateway = words.Length == 2 && words[0] is "stop" or "start" ? server.GetGateway(words[1]) : null;
                switch (words[0])
                {
                    case "quit":
                        stopped.Set();
                        return;
                    case "stop" when gateway != null:
                        gateway.Stop();
                        break;
                    case "start" when gateway != null:
                        gateway.Start(gateway.Port);
                        break;
                    case "approve" when words.Length == 2:
                        Console.WriteLine(server.ApprovePush(words[1]) ? $"Push of '{words[1]}' approved." : $"No push of '{words[1]}' waits.");
                        break;
                    default:
                        Console.WriteLine("Unknown command.");
                        break;
                }
            }
            catch (InvalidOperationException)
            {
                Console.WriteLine($"No gateway '{words[1]}'.");
            }
        }
    }
}
