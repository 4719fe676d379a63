using System.Globalization;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.App.Platform;

/// <summary>
/// What this Linux system says about itself, read with .NET's own APIs and /etc. The device id is
/// the machine id, or one made once and kept in the data folder.
/// </summary>
public class SystemInformationProvider : ISystemInformationProvider
{
    public SystemInformationProvider(string dataFolder)
    {
        DeviceInfo = new DeviceInfo { DeviceId = ReadDeviceId(dataFolder), MachineName = Environment.MachineName, Platform = "linux" };
        var release = File.Exists("/etc/os-release")
            ? File.ReadAllLines("/etc/os-release").Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0]).ToDictionary(group => group.Key, group => group.First()[1].Trim('"'))
            : [];
        OsInformation = new Os(release.GetValueOrDefault("PRETTY_NAME", "Linux"), "Linux", release.GetValueOrDefault("VERSION_ID", Environment.OSVersion.Version.ToString()),
            "desktop", "linux", Environment.MachineName);
    }

    public DeviceInfo DeviceInfo { get; }

    public Os OsInformation { get; }

    /// <summary>
    /// Seconds since the newest input at a terminal of a logged-in user (the access time of its
    /// /dev/pts device, as w shows it); 0 while no such terminal is open.
    /// </summary>
    public int SystemIdleTime
    {
        get
        {
            var terminals = Directory.Exists("/dev/pts") ? Directory.GetFiles("/dev/pts").Where(path => Path.GetFileName(path) != "ptmx").ToList() : [];
            return terminals.Count == 0 ? 0 : (int)Math.Max(0, (DateTime.UtcNow - terminals.Max(File.GetLastAccessTimeUtc)).TotalSeconds);
        }
        set { }
    }

    public ComparableList GetMacAddresses() => DeviceClaimCollector.GetMacAddresses();

    public ComparableList GetFilteredMacAddresses() => DeviceClaimCollector.GetMacAddresses(GetFilteredNetworkInterfaces);

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);

    /// <summary>
    /// The search domains of resolv.conf and the interfaces' DNS suffixes.
    /// </summary>
    public IEnumerable<string> GetDnsSuffixes()
    {
        var search = File.Exists("/etc/resolv.conf")
            ? File.ReadAllLines("/etc/resolv.conf").Where(line => line.StartsWith("search ") || line.StartsWith("domain "))
                .SelectMany(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
            : [];
        return search.Concat(GetFilteredNetworkInterfaces().Select(nic => nic.GetIPProperties().DnsSuffix)).Distinct().ToList();
    }

    public bool IsAdmin() => Environment.UserName == "root";

    public string GetClientVersion() => ApplicationVersion.Current().Version;

    public string GetLocale() => CultureInfo.CurrentCulture.Name;

    public bool IsFirewallEnabled() => false;

    public ComparableDictionary GetCustomClaims() => new();

    public string GetCurrentUser() => Environment.UserName;

    public IEnumerable<(string Name, string Path)> GetLogPaths() => Log.FilePath == null ? [] : [("client", Log.FilePath)];

    private static string ReadDeviceId(string dataFolder)
    {
        if (File.Exists("/etc/machine-id"))
        {
            return File.ReadAllText("/etc/machine-id").Trim();
        }

        var path = Path.Combine(dataFolder, "device-id");
        if (!File.Exists(path))
        {
            File.WriteAllText(path, Guid.NewGuid().ToString("N"));
        }

        return File.ReadAllText(path).Trim();
    }
}
