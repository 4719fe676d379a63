// Stand-in for a Controller and its Gateways; see CollectiveServer.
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
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        stop.Wait();
        return 0;
    }
}
