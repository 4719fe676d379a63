using System.Text.Json;
using Collective;

namespace Shared.Client.Tests.Support;

/// <summary>
/// The stand-in Controller with one user, alice, entitled to the sites Lab and Office, each with
/// one Gateway, a TOTP provider "otp" and the external identity providers "saml" and "oidc", over a
/// folder of its own.
/// </summary>
public sealed class TestCollective : IDisposable
{
    public const string Username = "alice";
    public const string Password = "wonderland";

    private readonly string _configPath;

    public TestCollective(Action<Dictionary<string, object>>? configure = null)
    {
        var folder = Folder = Directory.CreateTempSubdirectory("collective-test-").FullName;
        var config = new Dictionary<string, object>
        {
            ["profileName"] = "Lab",
            ["identityProviders"] = new[]
            {
                new { name = "local", type = "Credentials" }, new { name = "otp", type = "Totp" }, new { name = "saml", type = "Saml" },
                new { name = "oidc", type = "Oidc" }
            },
            ["users"] = new[] { new Dictionary<string, object> { ["username"] = Username, ["password"] = Password, ["sites"] = new[] { "Lab", "Office" } } },
            ["sites"] = new[] { Site("Lab", "10.200.0.2", "gateway-1"), Site("Office", "10.201.0.2", "gateway-2") }
        };
        configure?.Invoke(config);
        _configPath = Path.Combine(folder, "collective.json");
        File.WriteAllText(_configPath, JsonSerializer.Serialize(config));
        Server = CollectiveServer.Start(_configPath, 0);
    }

    public CollectiveServer Server { get; private set; }

    /// <summary>
    /// The folder of its config, where it keeps what it makes and receives.
    /// </summary>
    public string Folder { get; }

    /// <summary>
    /// The configuration of alice, in the configuration of the stand-in.
    /// </summary>
    public static Dictionary<string, object> Alice(Dictionary<string, object> config) => ((Dictionary<string, object>[])config["users"])[0];

    /// <summary>
    /// A site whose entitlement may require something of the user, an OTP from "otp".
    /// </summary>
    public static Dictionary<string, object> Site(string name, string ip, string gateway, int refuseEntitlementTokens = 0, string? requires = null) => new()
    {
        ["id"] = name.ToLowerInvariant(), ["name"] = name, ["shortName"] = name.ToLowerInvariant(), ["allocatedIpv4"] = ip,
        ["gateways"] = new[] { new { name = gateway, port = 0 } },
        ["entitlements"] = new[]
        {
            new { name = name + " wiki", host = "wiki." + name.ToLowerInvariant() + ".example", policyNames = new[] { "Engineering" }, requires, provider = "otp" }
        },
        ["refuseEntitlementTokens"] = refuseEntitlementTokens
    };

    /// <summary>
    /// Waits until the Gateway has logged an event that matches.
    /// </summary>
    public string WaitForGatewayEvent(string gateway, Func<string, bool> matches)
    {
        var events = Server.GetGateway(gateway).Events;
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; Thread.Sleep(100))
        {
            lock (events)
            {
                if (events.FirstOrDefault(matches) is { } found)
                {
                    return found;
                }
            }
        }

        throw new TimeoutException($"Gateway {gateway} did not log the event awaited: {string.Join(" | ", events)}");
    }

    /// <summary>
    /// Approves the push or the FIDO2 touch once the user's client waits for it.
    /// </summary>
    public void Approve(string username)
    {
        for (var end = DateTime.UtcNow.AddSeconds(30); !Server.ApprovePush(username); Thread.Sleep(100))
        {
            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException($"Nothing of '{username}' waited for approval.");
            }
        }
    }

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
