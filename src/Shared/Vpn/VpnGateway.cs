using System.Text.Json.Serialization;

namespace Shared.Vpn;

/// <summary>
/// A gateway of a deployed site; the ignored members are the device's own bookkeeping.
/// </summary>
public class VpnGateway
{
    public string Id { get; set; }
    public string Hostname { get; set; }
    public int Port { get; set; }
    public string Protocol { get; set; }
    public uint Weight { get; set; }

    [JsonIgnore] public DateTime DeadAt { get; set; }
    [JsonIgnore] public DateTime AppsHealthTime { get; set; }
    [JsonIgnore] public uint AppsTotal { get; set; }
    [JsonIgnore] public uint AppsUnhealthy { get; set; }
}
