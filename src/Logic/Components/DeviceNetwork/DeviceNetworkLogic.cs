/*
 * Detects changes in the device's network state by polling, and raises events for callers.
 * Initialize captures a baseline set of (lowercased adapter description, address) pairs. Each
 * Process call waits until the retry timer has timed out, then rebuilds that set and raises
 * OnIpAddressChange when it differs. It then checks the system's DNS suffixes against the trusted
 * suffix from the authorization data, raising OnSuspend on entering a trusted network and OnResume
 * on leaving one. The _suspended flag limits each of those two events to one per transition, and
 * ResetTimeout lets callers reschedule the next check.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Extensions;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public delegate void Suspend();

public delegate void Resume();

public delegate void IpAddressChange();

/// <summary>
/// Members with empty default bodies act as no-ops for implementers that don't override them, such
/// as NullDeviceNetworkLogic; those defaults are reachable only through the interface type.
/// </summary>
public interface IDeviceNetworkLogic
{
    public event Suspend? OnSuspend;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public void Initialize()
    {
    }

    public void Process(Time currentTime)
    {
    }

    public void ResetTimeout(int? addSeconds = null)
    {
    }
}

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    private ITokenProvider _tokenProvider;
    private SiteStatusProvider _siteStatusProvider;
    private readonly RetryTimer _checkDeviceNetworkRetryTimer;
    private ISystemInformationProvider _systemInformationProvider;
    /// <summary>
    /// True from a raised OnSuspend until the next OnResume; Process also uses it to decide whether
    /// to poll while the site status provider reports suspension.
    /// </summary>
    private bool _suspended;
    /// <summary>
    /// Last accepted snapshot, null until Initialize runs, so Initialize must be called before
    /// Process, which calls SetEquals on it.
    /// </summary>
    private HashSet<(string, string)> _adapterIps;
    private const int NetworkCheckFrequency = 30; // seconds

    public event Suspend? OnSuspend;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public DeviceNetworkLogic(
        ITokenProvider tokenProvider,
        SiteStatusProvider siteStatusProvider,
        ISystemInformationProvider systemInformationProvider)
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;
        // Paces checks by NetworkCheckFrequency; Process restarts it after each check and
        // ResetTimeout resets it.
        _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
    }

    public void Initialize()
    {
        Debug.Log.Debug("Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Debug.Log.Info("Initial network: " + string.Join(", ", _adapterIps));
    }

    /// <summary>
    /// Gathers the usable unicast addresses of adapters that are up, as (lowercased description,
    /// text address) pairs. The tuple names given at the Add call play no part in set equality, so
    /// only the two values matter. Any exception yields an empty set, which Process treats as no
    /// information rather than as a change.
    /// </summary>
    private HashSet<(string name, string ip)> GetValidAdapterIps()
    {
        try
        {
            HashSet<(string, string)> ipAddresses = new();

            IEnumerable<NetworkInterface> networkInterfaces = _systemInformationProvider.GetFilteredNetworkInterfaces();

            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                Debug.Log.Debug($"Checking adapter {networkInterface.Name}.");

                string interfaceDescription = networkInterface.Description.ToLower();

                // Adapters in any state other than Up contribute no addresses.
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                {
                    Debug.Log.Debug($"Adapter {networkInterface.Name} is ignored.");
                    continue;
                }

                foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    Debug.Log.Debug($"Processing address {ip.Address} for adapter {networkInterface.Name}.");

                    byte[] addressBytes = ip.Address.GetAddressBytes();
                    string address = ip.Address.ToString();

                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // https://en.wikipedia.org/wiki/Reserved_IP_addresses
                        //0.0.0.0/8 "Current network" (only valid as source address)[18]
                        //127.0.0.0/8 Used for loopback addresses to the local host.
                        //169.254.0.0/16 Used for link-local addresses[21] between two hosts on a single link when and only when no IP address is otherwise specified, such as would have normally been retrieved from a DHCP server.
                        //255.255.255.255 Used for local network (limited) broadcast.
                        if (address.StartsWith("0.") ||
                            address.StartsWith("127.") ||
                            address.StartsWith("169.254.") ||
                            address == "255.255.255.255" ||
                            (addressBytes[0] & 0xF0) == 0xE0)
                        {
                            continue;
                        }
                    }
                    else if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // https://en.wikipedia.org/wiki/Reserved_IP_addresses
                        //:: (Unspecified address) [27] Used as a source address when attempting to establish connectivity.
                        //::1/128 Used for loopback addresses to the local host.
                        //fe80::/10 Used for link-local addresses between two hosts on a single link.
                        if (addressBytes.All(x => x == 0) ||
                            address == "::1" ||
                            (addressBytes[0] == 0xFE && (addressBytes[1] & 0xC0) == 0x80) ||
                            address.StartsWith("2001::")) // Filter out TAP adapter
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Address families other than IPv4 and IPv6 are skipped.
                        continue;
                    }

                    // Duplicates collapse: the same address under the same description is stored
                    // once, while the same address on two adapters with different descriptions
                    // gives two entries.
                    ipAddresses.Add((networkInterfaceDescription: interfaceDescription, ipv4v6: address));
                }
            }

            return ipAddresses;
        }
        catch (Exception e)
        {
            Debug.Log.Warn($"GetValidAdapterIps exception: {e}");
        }

        return new HashSet<(string name, string ip)>();
    }

    /// <summary>
    /// Meant to be called repeatedly with the current time; real work happens only once the timer
    /// has timed out.
    /// </summary>
    public void Process(Time currentTime)
    {
        // This disables polling for change while disconnecting which is important since it (should be)
        //  disconnected from the network and we don't want it to suspend
        if (_siteStatusProvider.Suspended && !_suspended)
        {
            return;
        }

        if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        // IP change check is done here instead of an OS event because it doesn't work on macOS and sometimes on
        //  Windows
        HashSet<(string name, string ip)> newAdapterIps = GetValidAdapterIps();
        if (newAdapterIps.Any() && !_adapterIps.SetEquals(newAdapterIps))
        {
            Debug.Log.Info(
                $"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" +
                $"After: {string.Join(", ", newAdapterIps)}");
            _adapterIps = newAdapterIps;
            OnIpAddressChange?.Invoke();
        }

        // Restarted after the IP comparison and before the suspend check, so the early return
        // below still leaves the next check scheduled.
        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

        // Null when there is no authorization data; the value is passed unchanged to the suffix
        // match.
        string? trustedNetworkCheckDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;

        Debug.Log.Debug($"Checking trusted DNS Suffix '{trustedNetworkCheckDnsSuffix}'.");

        // Only log when already online (don't want to re-log on every NetworkCheckFrequency)
        bool logWhatYouFind = !_suspended;
        // Suspends only on the untrusted-to-trusted edge and resumes only on the reverse; while
        // trusted and already suspended, nothing is raised.
        if (IsDnsSuffixPresent(trustedNetworkCheckDnsSuffix, logWhatYouFind))
        {
            if (_suspended)
            {
                return;
            }

            Debug.Log.Info("Running on a trusted network. Suspending.");
            OnSuspend?.Invoke();
            _suspended = true;
        }
        else if (_suspended)
        {
            Debug.Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
        }
    }

    /// <summary>
    /// Static, so shared by every instance: a failure message identical to the last one is logged
    /// at debug level only, while a new one is logged once as a warning and remembered.
    /// </summary>
    private static string _loggedErrorMessage;

    /// <summary>
    /// Any exception from reading or matching suffixes is logged and counted as no trusted suffix,
    /// so a suspended instance resumes on that check.
    /// </summary>
    private bool IsDnsSuffixPresent(string? trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            IEnumerable<string> dnsSuffixes = _systemInformationProvider.GetFilteredDnsSuffixes();

            return dnsSuffixes.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception e)
        {
            string message = $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {e.Message}";
            if (message != _loggedErrorMessage)
            {
                _loggedErrorMessage = message;
                Debug.Log.Warn(message);
            }
            else
            {
                Debug.Log.Debug(message);
            }
        }

        return false;
    }

    /// <summary>
    /// Resets the check timer and, when addSeconds is given, passes it to the timer as an added
    /// timeout buffer.
    /// </summary>
    public void ResetTimeout(int? addSeconds = null)
    {
        _checkDeviceNetworkRetryTimer.Reset();
        if (addSeconds.HasValue)
        {
            _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(addSeconds.Value);
        }
    }
}

/// <summary>
/// No-op implementation: it declares the events but never raises them, and relies on the
/// interface's empty Initialize, Process and ResetTimeout.
/// </summary>
public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Suspend? OnSuspend;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;
}
