/*
 * Keeps the VPN device in step with the session. Each Process call serializes the deployment built
 * from the current entitlement tokens and certificates, then compares that JSON and the site
 * status provider's config version with what was last sent. When either has changed, it runs
 * Deploy or Restart on a background task. Device events feed site statuses to the
 * SiteStatusProvider, route control channel messages to the channel that Create registered for the
 * site, and close channels whose site is not up or reports an error. Dispose unhooks those events,
 * waits briefly for a running deployment, logs out and closes all channels.
 */
using System.Text.Json.Nodes;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Base.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Deploys the entitled sites to the VPN device, reports the site states it gets back and carries
/// each site's control channel: a channel from Create sends through the device and receives what
/// the device hands back for that site.
/// </summary>
public class VpnDriverLogic : ITextMessageCommunicationFactory, IDisposable
{
    /// <summary>
    /// A gateway address that names no port of its own is reached at this port.
    /// </summary>
    private const int DefaultGatewayPort = 443;

    private readonly IVpnDevice _device;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    /// <summary>
    /// Channels keyed by site id; every access locks this dictionary, and a second Create for the
    /// same site closes and replaces the earlier channel.
    /// </summary>
    private readonly Dictionary<string, TextMessageCommunication> _channels = [];
    /// <summary>
    /// The last JSON handed to the device, or null when nothing is deployed; together with
    /// _deployedConfigVersion it decides between doing nothing, Restart and Deploy.
    /// </summary>
    private string? _deployedJson;
    private int _deployedConfigVersion;
    /// <summary>
    /// While this task runs, Status reports Working, and Process starts no second deployment.
    /// </summary>
    private Task? _deployTask;
    /// <summary>
    /// Set on every control channel message sent or received; it starts at construction time.
    /// </summary>
    private DateTime _lastChannelActivity = DateTime.UtcNow;

    /// <summary>
    /// Raised on each Process call with the whole seconds since the last channel activity; the cast
    /// truncates, so 90.7 seconds reports 90.
    /// </summary>
    public event Action<uint> OnNetworkIdleStatus;

    public VpnDriverLogic(IVpnDevice device, SiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider)
    {
        _device = device;
        _siteStatusProvider = siteStatusProvider;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        // These three handlers are removed again in Dispose.
        _device.OnSiteStatusChanged += HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived += HandleControlChannelMessage;
        _device.OnControlChannelErrorReceived += CloseChannel;
    }

    public LogicStatus Status => _deployTask?.IsCompleted == false ? LogicStatus.Working : LogicStatus.Idle;

    public void Process(Time currentTime)
    {
        OnNetworkIdleStatus?.Invoke((uint)(DateTime.UtcNow - _lastChannelActivity).TotalSeconds);
        if (_siteStatusProvider.Suspended)
        {
            // Clearing _deployedJson makes later suspended calls skip the logout, and after
            // resuming the new JSON differs from null, so a full Deploy follows.
            if (_deployedJson != null)
            {
                Log.Info("Session suspended. Taking the sites down.");
                _deployedJson = null;
                _device.Logout();
            }

            return;
        }

        if (Status == LogicStatus.Working)
        {
            return;
        }

        var authorization = _tokenProvider.AuthorizationData;
        var p12 = _certificateProvider.VpnCertificate;
        var ca = _certificateProvider.CaCertificate;
        // Without authorization data and both certificates nothing can be deployed, and whatever
        // was deployed before stays as it is.
        if (authorization == null || string.IsNullOrEmpty(p12) || string.IsNullOrEmpty(ca))
        {
            return;
        }

        var json = Serializer.ToJson(CreateDeployment(authorization, _tokenProvider.AuthenticationData, _certificateProvider));
        var configVersion = _siteStatusProvider.ConfigVersion;
        if (json == _deployedJson && configVersion == _deployedConfigVersion)
        {
            return;
        }

        // Same JSON with a new config version only reconnects. For example, version 3 going to 4
        // with unchanged JSON gives Restart, while any change in the JSON gives Deploy.
        var restart = json == _deployedJson;
        // Recorded before the task runs, so a failed deployment is not retried until the JSON or
        // the config version changes again.
        _deployedJson = json;
        _deployedConfigVersion = configVersion;
        Log.Info(restart ? "Reconnecting the sites." : $"Deploying {authorization.Tokens.Count} site(s).");
        _deployTask = Task.Run(() =>
        {
            try
            {
                if (restart)
                {
                    _device.Restart();
                }
                else
                {
                    _device.Deploy(json, p12, ca);
                }
            }
            catch (Exception e)
            {
                // The error is only logged; the task still completes, so Status returns to Idle.
                Log.Error($"Deploying the sites failed: {e.Message}");
            }
        });
    }

    /// <summary>
    /// The deployment of the sites the entitlement tokens name, with the DNS settings of the
    /// authentication. A gateway host without a port is reached at port 443.
    /// </summary>
    public static VpnDeployment CreateDeployment(AuthorizationData authorization, AuthenticationData? authentication,
        ICertificateProvider certificateProvider)
    {
        // One VpnSite per token, in token order. When there is no authentication data, the DNS
        // server and search domain lists are empty.
        return new VpnDeployment
        {
            Sites = authorization.Tokens.Select(token =>
            {
                var site = SiteParser.CreateSite(token, SpaConfigWithMode.From(certificateProvider.GetSpa(token)));
                return new VpnSite
                {
                    Name = site.Name,
                    Ip4 = site.AllocatedIpv4,
                    Ip6 = site.AllocatedIpv6,
                    Routes = site.Routes,
                    ExcludedRoutes = site.ExcludedRoutes,
                    EntitlementBasedRouting = site.EntitlementBasedRouting,
                    SpaConfigWithMode = site.SpaConfigWithMode,
                    Gateways = site.Gateways.Select(CreateVpnGateway).ToList()
                };
            }).ToList(),
            DnsServers = authentication?.DnsServers ?? [],
            SearchDomains = authentication?.DnsSearchDomains ?? [],
            ProxyAutoConfigUrl = authorization.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = authorization.ProxyAutoConfigPersist
        };
    }

    private static VpnGateway CreateVpnGateway(Gateway.Types.Gateway gateway)
    {
        // The scheme prefix lets Uri split "host:port". For example, "gw.example:8443" gives host
        // gw.example and port 8443, and "gw.example" falls back to 443. A negative weight is
        // clamped to 0.
        var address = new Uri("tcp://" + gateway.Address);
        return new VpnGateway
        {
            Id = gateway.Id,
            Hostname = address.DnsSafeHost,
            Port = address.IsDefaultPort || address.Port < 0 ? DefaultGatewayPort : address.Port,
            Protocol = gateway.Protocol,
            Weight = (uint)Math.Max(gateway.Weight, 0)
        };
    }

    /// <summary>
    /// Text written to the returned channel is parsed as JSON and sent to the device tagged with
    /// siteId, so text that is not valid JSON throws in the sender.
    /// </summary>
    public ITextMessageCommunication Create(string siteId)
    {
        var channel = new TextMessageCommunication(message =>
        {
            _lastChannelActivity = DateTime.UtcNow;
            _device.SendToServer(new VpnDriverControlChannelMessageContract(siteId, JsonNode.Parse(message)));
        });
        lock (_channels)
        {
            // The earlier channel for this site is closed inside the lock before it is replaced.
            _channels.GetValueOrDefault(siteId)?.Close();
            _channels[siteId] = channel;
        }

        return channel;
    }

    public void LogExtraInfo()
    {
        Log.Info($"VPN deployment: {_deployedJson ?? "none"}");
    }

    private void HandleSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
    {
        // Statuses go to the provider first; then every site whose status is not exactly "up"
        // loses its channel. The ToList copy keeps the enumeration independent of the closing.
        _siteStatusProvider.UpdateSites(sites);
        lock (sites)
        {
            foreach (var (siteId, status) in sites.Statuses.Where(pair => pair.Value.Status != "up").ToList())
            {
                CloseChannel(siteId);
            }
        }
    }

    private void HandleControlChannelMessage(string site, JsonNode message)
    {
        _lastChannelActivity = DateTime.UtcNow;
        TextMessageCommunication? channel;
        lock (_channels)
        {
            // A message for a site with no open channel is dropped.
            channel = _channels.GetValueOrDefault(site);
        }

        channel?.Receive(message.ToJsonString());
    }

    private void CloseChannel(string siteId)
    {
        TextMessageCommunication? channel;
        lock (_channels)
        {
            // Removal happens under the lock and Close outside it; a repeated call for the same
            // site finds nothing and returns.
            if (!_channels.Remove(siteId, out channel))
            {
                return;
            }
        }

        channel.Close();
    }

    public void Dispose()
    {
        _device.OnSiteStatusChanged -= HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived -= HandleControlChannelMessage;
        _device.OnControlChannelErrorReceived -= CloseChannel;
        // Waits at most five seconds; Logout runs even if the deployment is still going.
        _deployTask?.Wait(TimeSpan.FromSeconds(5));
        _device.Logout();
        lock (_channels)
        {
            // Iterates a copy, then clears, so no closed channel stays registered.
            foreach (var channel in _channels.Values.ToList())
            {
                channel.Close();
            }

            _channels.Clear();
        }
    }
}
