using System.Text.Json;
using Collective;

namespace Shared.Client.Tests.Support;

/// <summary>
/// The stand-in Controller with one user, alice, entitled to the site Lab, over a folder of its own.
/// </summary>
public sealed class TestCollective : IDisposable
{
    public const string Username = "alice";
    public const string Password = "wonderland";

    private readonly string _configPath;

    public TestCollective(Action<Dictionary<string, object>>? configure = null)
    {
        var folder = Directory.CreateTempSubdirectory("collective-test-").FullName;
        var config = new Dictionary<string, object>
        {
            ["profileName"] = "Lab",
            ["identityProviders"] = new[] { new { name = "local", type = "Credentials" } },
            ["users"] = new[] { new { username = Username, password = Password, sites = new[] { "Lab" } } },
            ["sites"] = new[]
            {
                new
                {
                    id = "lab", name = "Lab", shortName = "lab", allocatedIpv4 = "10.200.0.2",
                    gateways = new[] { new { name = "gateway-1", port = 0 } },
                    entitlements = new[] { new { name = "Wiki", host = "wiki.lab.example", policyNames = new[] { "Engineering" } } }
                }
            }
        };
        configure?.Invoke(config);
        _configPath = Path.Combine(folder, "collective.json");
        File.WriteAllText(_configPath, JsonSerializer.Serialize(config));
        Server = CollectiveServer.Start(_configPath, 0);
    }

    public CollectiveServer Server { get; private set; }

    public string Link => Server.Link;

    /// <summary>
    /// Stops answering, and with start again on the same port with the same certificates.
    /// </summary>
    public void Restart(Action? whileStopped = null)
    {
        var port = Server.Port;
        Server.Dispose();
        whileStopped?.Invoke();
        Server = CollectiveServer.Start(_configPath, port);
    }

    public void Dispose() => Server.Dispose();
}
