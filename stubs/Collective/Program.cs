// Stand-in for a Controller and its Gateways; see CollectiveServer.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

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
        Console.WriteLine("Commands: 'stop <gateway>', 'start <gateway>', 'approve <user>', 'renew <user> <seconds>', " +
                          "'revoke <user> <seconds> <reason>', 'remove <user> <reason>', 'send-logs <user>', 'next-ca', 'quit'.");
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
                    case "next-ca":
                        server.MakeNextCa();
                        break;
                    case "stop" when gateway != null:
                        gateway.Stop();
                        break;
                    case "start" when gateway != null:
                        gateway.Start(gateway.Port);
                        break;
                    case "approve" when words.Length == 2:
                        Console.WriteLine(server.ApprovePush(words[1]) ? $"'{words[1]}' approved." : $"Nothing of '{words[1]}' waits for approval.");
                        break;
                    case "renew" or "revoke" or "remove" or "send-logs" when words.Length == 2:
                        Notify(server, words[0], words[1]);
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

    /// <summary>
    /// Has the Gateways ask the user's client to renew its token or to send its logs, tell it the
    /// token is revoked, or that its session was removed.
    /// </summary>
    private static void Notify(CollectiveServer server, string command, string arguments)
    {
        var words = arguments.Split(' ', command == "remove" ? 2 : 3, StringSplitOptions.TrimEntries);
        var seconds = words.Length > 1 && int.TryParse(words[1], out var value) ? value : 0;
        var reason = words.Length > 1 ? words[^1] : "";
        var sent = command switch
        {
            "renew" => server.Notify(words[0], "token-renewal-notification", id => new JsonObject { ["id"] = id, ["timeLeft"] = seconds }),
            "revoke" => server.Notify(words[0], "token-revocation", id => new JsonObject { ["id"] = id, ["reason"] = reason, ["timeLeft"] = seconds }),
            "send-logs" => server.Notify(words[0], "send-logs", _ => new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["hostname"] = Environment.MachineName },
                true),
            _ => server.Notify(words[0], "session-removed", _ => new JsonObject { ["reason"] = reason })
        };
        Console.WriteLine(sent ? "Sent." : $"No client of '{words[0]}' is connected.");
    }
}
