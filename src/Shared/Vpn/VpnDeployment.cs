using Shared.Utility.Json;

namespace Shared.Vpn;

/// <summary>
/// The sites and DNS settings a VPN device is deployed with; two deployments with the same JSON
/// are equal.
/// </summary>
public class VpnDeployment
{
    public List<VpnSite> Sites { get; set; } = [];
    public List<string> DnsServers { get; set; } = [];
    public List<string> SearchDomains { get; set; } = [];
    public string ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigUrlPersist { get; set; }

    public override bool Equals(object? obj) => obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);

    public override int GetHashCode() => Serializer.ToJson(this).GetHashCode();
}
