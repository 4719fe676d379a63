/*
 * Runs one VPN site's tunnel: it picks a gateway by weight, failure time and app health, resolves
 * the gateway's host, opens the tunnel through SslWrapper, and then handles the control packets
 * that arrive on it. Each control packet has a 4-byte header (type, subtype, big-endian 16-bit
 * length). JSON-RPC and route payloads add a compression byte. JSON-RPC text goes to the device's
 * SendTo, and route lists are diffed into add and remove calls on the device. Fragments are
 * collected in a buffer and fed back through HandleControlPacket as one packet, and app-health
 * reports can make the device reconnect the site. The outgoing SendTo compresses and fragments in
 * the same format. Connect must run first, since the handlers use the _tunnel handle and
 * _currentVpnGateway that it sets.
 */
namespace Shared.Proxy;

using Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Url;
using Shared.Vpn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Serialization;
using ApplicationVersion = Utility.Version.ApplicationVersion;

/// <summary>
/// Keeps per-site tunnel state between calls; the fragment fields in particular must survive from
/// one HandleControlPacket call to the next so a message split over several packets can be rebuilt.
/// </summary>
public class VpnProxySite
{
    /// <summary>
    /// Receives site status changes, forwarded JSON-RPC text, dynamic route changes and reconnect
    /// requests.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly ProxyVpnDevice _vpnDevice;
    private const string _debugName = "VPN Proxy Site";

    /// <summary>
    /// Control header layout: byte 0 is the packet type, byte 1 the subtype, bytes 2–3 the
    /// big-endian payload length.
    /// </summary>
    private const int CTRL_MSG_HDR_SIZE = 4;
    private const int CTRL_COMPRESSION_HDR_SIZE = 1;
    /// <summary>
    /// Fragment subheader after the control header: inner subtype, compression code, then a 4-byte
    /// big-endian count of data bytes in later fragments.
    /// </summary>
    private const int CTRL_FRAGMENT_HDR_SIZE = 6;
    private const int TLS_RECORD_SIZE = 16384;
    /// <summary>
    /// 65535 minus the 6-byte fragment subheader, so a fragment's payload length still fits the
    /// 16-bit length field.
    /// </summary>
    private const int MAX_FRAGMENT_DATA_LEN = 65529;
    /// <summary>
    /// 4-byte header plus the largest 16-bit payload (65535), the size of the buffer used for each
    /// outgoing fragment.
    /// </summary>
    private const int MAX_PACKET_SIZE = 65539;

    /// <summary>
    /// Written into byte 0 of outgoing packets and of reassembled fragment packets.
    /// </summary>
    private const byte VpnTypeCtrl = 250;
    private const byte VpnSubTypeReady = 0;
    private const byte VpnSubTypeStatistics = 1;
    private const byte VpnSubTypePing = 2;
    private const byte VpnSubTypePong = 3;
    private const byte VpnSubTypeRulesInPlace = 4;
    private const byte VpnSubTypeRoutes = 5;
    private const byte VpnSubTypeIpStates = 6;
    private const byte VpnSubTypeJsonRpc = 7;
    private const byte VpnSubTypeFragment = 8;
    private const byte VpnSubTypeAppHealth = 9;
    private const byte VpnSubTypeExcludedRoutes = 10;

    /// <summary>
    /// Compression codes carried in byte 4; on receive, any other value makes the message be
    /// dropped.
    /// </summary>
    private const byte Uncompressed = 0;
    private const byte ZlibCompression = 2;

    /// <summary>
    /// Address-family codes that open each entry in a ROUTES message.
    /// </summary>
    private const byte IpRouteInet4 = 4;
    private const byte IpRouteInet6 = 6;

    /// <summary>
    /// Handle from shim_connect; 0 means no open tunnel, and CloseTunnel and Logout return early on
    /// it.
    /// </summary>
    private uint _tunnel = 0;
    private VpnGateway _currentVpnGateway;
    private string _currentHost;
    private string _currentIP;
    private bool _tunnelRulesReady = false;
    /// <summary>
    /// Reassembly buffer; it starts at the first fragment's size and grows toward the announced
    /// total.
    /// </summary>
    private byte[] fragmentPacket;
    /// <summary>
    /// Data bytes received so far; 0 means no reassembly is in progress, so the next fragment is
    /// taken as a first fragment.
    /// </summary>
    private uint fragmentPacketPos = 0;
    /// <summary>
    /// Total data bytes announced by the first fragment; reassembly completes when
    /// fragmentPacketPos reaches it.
    /// </summary>
    private uint fragmentTotalLength = 0;
    private byte fragmentSubtype = 0;
    private byte fragmentCompression = 0;
    /// <summary>
    /// Routes from the last ROUTES message, kept so the next message can be diffed against them.
    /// </summary>
    private List<string> _dynamicRoutes = new List<string>();
    private List<string> _dynamicExcludedRoutes = new List<string>();

    /// <summary>
    /// UpdateDynamicRoutes replaces these lists instead of editing them, so a caller that keeps a
    /// returned list holds a stale copy after the next ROUTES message.
    /// </summary>
    public List<string> DynamicRoutes => _dynamicRoutes;
    public List<string> DynamicExcludedRoutes => _dynamicExcludedRoutes;

    [JsonPropertyName("Name")]
    public string Name { get; set; }
    /// <summary>
    /// Omitted from JSON when null; a null Ip4 also makes IPv4 entries in ROUTES messages be
    /// ignored.
    /// </summary>
    [JsonPropertyName("Ip4")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip4 { get; set; }
    [JsonPropertyName("Ip6")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip6 { get; set; }
    [JsonPropertyName("Routes")]
    public List<string> Routes { get; set; }
    [JsonPropertyName("Gateways")]
    public List<VpnGateway> Gateways { get; set; }
    [JsonPropertyName("ExcludedRoutes")]
    public List<string> ExcludedRoutes { get; set; }
    [JsonPropertyName("SpaConfigWithMode")]
    public SpaConfigWithMode SpaConfigWithMode { get; set; }
    /// <summary>
    /// When false, ROUTES and excluded-ROUTES messages are ignored entirely.
    /// </summary>
    [JsonPropertyName("EntitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }
    /// <summary>
    /// Identifies the site in the add and remove route calls on the device; the constructor sets it
    /// to -1.
    /// </summary>
    [JsonPropertyName("ProxySiteId")]
    public long ProxySiteId { get; set; }

    public uint Tunnel => _tunnel;

    /// <summary>
    /// The Routes, Gateways and ExcludedRoutes lists are shared by reference with site, so the
    /// health and DeadAt changes made to gateways here are visible through site as well.
    /// </summary>
    public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
    {
        _vpnDevice = vpn;

        _tunnel = 0;
        _tunnelRulesReady = false;

        fragmentPacketPos = 0;
        fragmentTotalLength = 0;
        fragmentSubtype = 0;
        fragmentCompression = 0;

        _dynamicRoutes = [];
        _dynamicExcludedRoutes = [];

        Name = site.Name;
        Ip4 = site.Ip4;
        Ip6 = site.Ip6;
        Routes = site.Routes;
        Gateways = site.Gateways;
        ExcludedRoutes = site.ExcludedRoutes;
        SpaConfigWithMode = site.SpaConfigWithMode;
        EntitlementBasedRouting = site.EntitlementBasedRouting;
        ProxySiteId = -1;
    }

    /// <summary>
    /// Returns an IP literal unchanged; otherwise it resolves the name with a 10-second timeout and
    /// returns one of the answer's addresses at random. Socket and I/O failures are logged and give
    /// an empty string.
    /// </summary>
    private string Lookup(string host)
    {
        if (IPAddress.TryParse(host, out _))
            return host;
        try
        {
            DNSLookup.Resolve(host, DnsTimeoutSeconds, out var answer);
            // A random pick spreads clients across every address the name resolves to.
            var random = new Random();
            return answer.AddressList[random.Next(0, answer.AddressList.Length)].ToString();
        }
        catch (System.Net.Sockets.SocketException e)
        {
            SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
        }
        catch (AggregateException ae)
        {
            // Handle marks socket failures as handled; any other inner exception is rethrown
            // inside a new AggregateException.
            ae.Handle(e =>
            {
                if (e is System.Net.Sockets.SocketException)
                {
                    SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                    return true;
                }
                return false;
            });
        }
        catch (System.IO.IOException ioe)
        {
            SslWrapper.shim_log_device($"lookup of {host} failed: {ioe.Message}");
        }
        // For a host name, Connect then sees "" differ from the host name, so _currentHost keeps
        // the name and _currentIP is empty.
        return "";
    }

    /// <summary>
    /// Weighted random choice among gateways that are not dead within the last 30 seconds and have
    /// the lowest AppsUnhealthy count. Example: weights 10, 20 and 30, all eligible, give a total
    /// of 60; r = 25 passes 10, then reaches 30 &gt; 25, so the second gateway wins. If no weight
    /// is left, fallbacks follow. Min throws on an empty Gateways list.
    /// </summary>
    private VpnGateway PickGateway()
    {
        // Seconds after DeadAt during which a gateway gets no weighted picks.
        const int DEATH_TIMEOUT = 30;

        // Find the minimum AppsUnhealthy value.
        var minAppsUnhealthy = Gateways.Min(gw => gw.AppsUnhealthy);

        // Calculate the total weight of all gateways.
        var totalWeight = 0;
        foreach (var gateway in Gateways)
        {
            // Skip recently dead gateways.
            if (DateTime.Now.Subtract(gateway.DeadAt).TotalSeconds < DEATH_TIMEOUT)
                continue;

            // AppsUnhealthy is treated as a binary value, where the true value of the gateway is the
            // lowest unhealthy value and not AppsUnhealthy/AppsTotal.
            if (gateway.AppsUnhealthy > minAppsUnhealthy)
                continue;

            totalWeight += (int)gateway.Weight;
        }

        VpnGateway bestGw;
        if (totalWeight > 0)
        {
            // If more than one gateway is present, try to pick one based on weighting.
            var random = new Random();
            var r = random.Next(0, totalWeight);
            // The second pass applies the same two filters, so the running sum steps through the
            // same weights the total was built from.
            totalWeight = 0;
            foreach (var gateway in Gateways)
            {
                if (DateTime.Now.Subtract(gateway.DeadAt).TotalSeconds < DEATH_TIMEOUT)
                    continue;

                if (gateway.AppsUnhealthy > minAppsUnhealthy)
                    continue;

                totalWeight += (int)gateway.Weight;
                if (totalWeight > r)
                {
                    return gateway;
                }
            }
        }

        // Otherwise, pick a gateway that hasn't been marked as dead.
        foreach (var gateway in Gateways)
        {
            if (gateway.DeadAt == DateTime.MinValue)
            {
                return gateway;
            }
        }

        // If we get this far all gateways have been marked dead once.
        // If there is at least one healthy gateway, pick the one that was marked dead the least recent.
        if (minAppsUnhealthy == 0)
        {
            // Smallest DeadAt means the gateway that failed longest ago.
            bestGw = Gateways.Aggregate((VpnGateway)null, (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best);
        }
        else
        {
            // While best is null the comparison is false and next is taken; after that, ties keep
            // the earlier gateway, so the result is the first with the fewest unhealthy apps.
            bestGw = Gateways.Aggregate((VpnGateway)null, (best, next) => best?.AppsUnhealthy <= next.AppsUnhealthy ? best : next);
        }

        return bestGw;
    }

    /// <summary>
    /// Picks a gateway, clears its health record, resolves it and opens the tunnel. On failure it
    /// stamps DeadAt so PickGateway avoids that gateway for 30 seconds, and it reports the site
    /// Down. It returns the driver's error code either way.
    /// </summary>
    public VpnErrorCode Connect(string p12, string ca)
    {
        _currentVpnGateway = PickGateway();
        // Clears the chosen gateway's health state so earlier reports don't count against the new
        // connection.
        _currentVpnGateway.AppsTotal = 0;
        _currentVpnGateway.AppsUnhealthy = 0;
        _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
        _currentVpnGateway.DeadAt = DateTime.MinValue;

        _currentIP = Lookup(_currentVpnGateway.Hostname);
        // A host name resolved to an address is kept as _currentHost; an IP literal gives an empty
        // host.
        _currentHost = (_currentIP != _currentVpnGateway.Hostname) ? _currentVpnGateway.Hostname : "";

        Log.Info(_debugName.CreateCallerLog(
            $"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

        // Connect the tunnel
        _tunnel = SslWrapper.shim_connect(Name, _currentHost, _currentIP, _currentVpnGateway.Port,
            ConnectTimeoutSeconds, true,
            _currentVpnGateway.Protocol.Equals("dtls"),
            p12, ca,
            SpaConfigWithMode?.Mode.ToLower(), SpaConfigWithMode?.Name, SpaConfigWithMode?.Key,
            null, ApplicationVersion.Current().Version, out var driverError);
        // A zero handle or any driver error counts as failure, even when a handle was created.
        if (_tunnel == 0 || driverError.VpnErrorCode != VpnErrorCode.None)
        {
            // The DeadAt stamp also bars this gateway from PickGateway's "never marked dead"
            // fallback until Connect resets it.
            _currentVpnGateway.DeadAt = DateTime.Now;
            _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, driverError.VpnErrorCode);
            Log.Info(_debugName.CreateCallerLog(
                $"Connection to {_currentHost} ({_currentIP}) failed: {driverError.ToLogString()}"));

            // Ensure resources are released in case the tunnel is created but the connection fails.
            if (_tunnel != 0)
            {
                SslWrapper.shim_disconnect(_tunnel);
                _tunnel = 0;
            }
        }
        else
        {
            _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None);
            Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
        }

        return driverError.VpnErrorCode;
    }

    /// <summary>
    /// Only logs, and only while a tunnel handle is held; the tunnel itself stays open.
    /// </summary>
    public void Logout()
    {
        if (_tunnel == 0)
        {
            return;
        }

        Log.Info(_debugName.CreateCallerLog($"Logging out from Site '{Name}'"));
    }

    /// <summary>
    /// Status is reported and the rules flag cleared even when no tunnel is open.
    /// </summary>
    public void CloseTunnel(bool sendStatus = true)
    {
        if (sendStatus)
            _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None);

        _tunnelRulesReady = false;
        if (_tunnel == 0)
            return;

        Log.Info(_debugName.CreateCallerLog($"Closing VpnTunnel from Site '{Name}'"));

        // Ensure we're only closing the tunnel once.
        var tun = _tunnel;
        _tunnel = 0;
        SslWrapper.shim_disconnect(tun);
    }

    private static bool IsIP4Routeable(byte[] addr)
    {
        if (addr[0] == 0 || addr[0] == 127
            || (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255)
            || (addr[0] & 0xf0) == 224 || (addr[0] == 169 && addr[1] == 254))
            return false;
        return true;
    }
    /// <summary>
    /// Rejects multicast ff00::/8, link-local fe80::/10, prefixes beginning 2001 or 2002, the
    /// all-zero address and ::1.
    /// </summary>
    private static bool IsIP6Routeable(byte[] addr)
    {
        if (addr[0] == 255 || (addr[0] == 254 && (addr[1] & 0xc0) == 0x80)
            || (addr[0] == 32 && (addr[1] == 1 || addr[1] == 2)))
            return false;
        // i ends at the first nonzero byte: 16 means all zeros, and 15 with a last byte of 1 means
        // ::1.
        var i = 0;
        for (; i < 16; ++i)
        {
            if (addr[i] != 0)
                break;
        }
        if (i == 16 || (i == 15 && addr[15] == 1))
            return false;
        return true;
    }

    /// <summary>
    /// Parses one control packet and dispatches on the subtype in byte 1; unknown subtypes and
    /// packets shorter than 4 bytes are ignored. With checkHeader the length field must match len;
    /// without it the length is taken from len, which is how reassembled packets, whose length
    /// field is zeroed, are processed.
    /// </summary>
    public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
    {
        if (len < CTRL_MSG_HDR_SIZE)
            return;

        int messagelen;
        if (checkHeader)
        {
            // Big-endian length: bytes 0x01 0x2C give 300, so len must be 304.
            messagelen = packet[2]*256 + packet[3];
            if (CTRL_MSG_HDR_SIZE + messagelen != len)
            {
                Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                return;
            }
        }
        else
        {
            messagelen = len - CTRL_MSG_HDR_SIZE;
        }

        switch (packet[1])
        {
        case VpnSubTypeReady:
            Log.Debug(_debugName.CreateCallerLog("READY"));
            // Connect reported Connected; READY moves the site to Up.
            _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None);
            break;
        case VpnSubTypeStatistics:
            break;
        case VpnSubTypePing:
            Log.Debug(_debugName.CreateCallerLog($"PING"));
            // The ping buffer is reused as the reply: only the subtype changes and the payload is
            // echoed unchanged.
            packet[1] = VpnSubTypePong;
            SslWrapper.shim_write(_tunnel, packet, len, 0);
            Log.Debug(_debugName.CreateCallerLog($"Sent PONG back"));
            break;
        case VpnSubTypePong:
            Log.Debug(_debugName.CreateCallerLog($"PONG"));
            break;
        case VpnSubTypeRulesInPlace:
            Log.Debug(_debugName.CreateCallerLog($"RULES"));
            if (!_tunnelRulesReady)
            {
                _tunnelRulesReady = true;
            }
            break;
        case VpnSubTypeJsonRpc:
            Log.Debug(_debugName.CreateCallerLog($"JSONRPC"));
            // Needs the compression byte plus at least one byte of text.
            if (messagelen < 2)
            {
                Log.Debug(_debugName.CreateCallerLog($"Empty JSONRPC Packet."));
                break;
            }
            var compressionType = packet[4];
            Log.Debug(_debugName.CreateCallerLog($"Compression '{compressionType}'"));

            var pkt = packet;
            var pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE; // Skip SubType, Len, compression
            messagelen -= CTRL_COMPRESSION_HDR_SIZE;
            switch (compressionType)
            {
            case Uncompressed: break;
            case ZlibCompression:
                Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));
                // Output must fit in 64 times the compressed size (200 compressed bytes give a
                // 12800-byte buffer); a negative result drops the message.
                var decompress = new byte[messagelen * 64]; // shim_unpack will limit to this size
                messagelen = SslWrapper.shim_unpack(compressionType, pkt, pos, messagelen, decompress, decompress.Length);
                if (messagelen < 0)
                {
                    Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                    return;
                }
                pkt = decompress;
                pos = 0;
                break;
            default:
                Log.Debug(_debugName.CreateCallerLog($"Unsupported compression type"));
                return;
            }

            // The payload is decoded as UTF-8 and handed to the device together with the site
            // name.
            _vpnDevice.SendTo(Name, System.Text.Encoding.UTF8.GetString(pkt, pos, messagelen));
            break;
        case VpnSubTypeRoutes: case VpnSubTypeExcludedRoutes:
            Log.Debug(_debugName.CreateCallerLog("ROUTES"));
            if (!EntitlementBasedRouting)
                break;

            // An empty payload counts as an uncompressed, empty route list, which still reaches
            // UpdateDynamicRoutes and removes every earlier dynamic route of that kind.
            var compressionRoutes = messagelen > 0 ? packet[4] : Uncompressed; // skip SubType, Len
            Log.Debug(_debugName.CreateCallerLog($"Compression '{compressionRoutes}'"));

            var pktRoutes = packet;
            var posRoutes = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE; // Skip SubType, Len, compression
            var lenRoutes = messagelen > 0 ? messagelen - CTRL_COMPRESSION_HDR_SIZE : 0;
            switch (compressionRoutes)
            {
            case Uncompressed: break;
            case ZlibCompression:
                Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));
                var decompressRoutes = new byte[lenRoutes * 64]; // shim_unpack will limit to this size
                lenRoutes = SslWrapper.shim_unpack(compressionRoutes, pktRoutes, posRoutes, lenRoutes, decompressRoutes, decompressRoutes.Length);
                if (lenRoutes < 0)
                {
                    Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                    return;
                }
                pktRoutes = decompressRoutes;
                posRoutes = 0;
                break;
            default:
                Log.Debug(_debugName.CreateCallerLog($"Unsupported compression type"));
                return;
            }

            var routesList = new List<string>();
            var poslen = lenRoutes + posRoutes;
            while (posRoutes < poslen)
            {
                // A truncated entry stops parsing; routes already parsed are still applied below.
                if (posRoutes + 2 > poslen)
                {
                    Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {posRoutes}/{poslen}"));
                    break;
                }

                var addrfam = pktRoutes[posRoutes];
                var accessbits = pktRoutes[posRoutes + 1];
                posRoutes += 2;

                string newroute = null;
                if (addrfam == IpRouteInet4 && accessbits < 33)
                {
                    if (posRoutes + 4 > poslen)
                    {
                        Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {posRoutes}/{poslen}"));
                        break;
                    }

                    var ip = new byte[4];
                    Array.Copy(pktRoutes, posRoutes, ip, 0, 4);

                    // Entries are skipped when the site has no IPv4 address, the prefix is 0, or
                    // the address is not routable; their bytes are still consumed so later entries
                    // line up.
                    if (Ip4 != null && accessbits > 0 && IsIP4Routeable(ip))
                    {
                        newroute = new IPAddress(ip)?.ToString() + '/' + accessbits.ToString();
                    }

                    posRoutes += 4;
                }
                else if (addrfam == IpRouteInet6 && accessbits < 129)
                {
                    if (posRoutes + 16 > poslen)
                    {
                        Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {posRoutes}/{poslen}"));
                        break;
                    }

                    var ip = new byte[16];
                    Array.Copy(pktRoutes, posRoutes, ip, 0, 16);

                    if (Ip6 != null && accessbits > 0 && IsIP6Routeable(ip))
                    {
                        newroute = new IPAddress(ip)?.ToString() + '/' + accessbits.ToString();
                    }
                    posRoutes += 16;
                }
                else
                {
                    // An unknown family or an oversized prefix stops parsing, because the entry's
                    // length can't be known.
                    Log.Debug(_debugName.CreateCallerLog($"Got illegal address family"));
                    break;
                }

                // Duplicate routes in one message are dropped.
                if (newroute != null && !routesList.Exists(x => x.Equals(newroute)))
                {
                    routesList.Add(newroute);
                    Log.Debug("Got dynamic route: " + newroute);
                }
            }
            // The subtype decides whether the included or the excluded dynamic list is updated.
            UpdateDynamicRoutes(routesList, packet[1] == VpnSubTypeExcludedRoutes); // Ugly hack to get which routes to update from subtype
            break;
        case VpnSubTypeFragment:
            // The payload must hold the 6-byte subheader and at least one data byte; a shorter
            // fragment discards any partial reassembly.
            if (messagelen <= CTRL_FRAGMENT_HDR_SIZE) // Also means "must have some data in it".
            {
                Log.Debug(_debugName.CreateCallerLog($"Too short fragment"));
                fragmentPacketPos = 0;
                fragmentPacket = null;
                break;
            }

            // thislen counts the bytes in later fragments, so remaining is everything still
            // expected, including this fragment. Example: a 150000-byte message sent in 65529-byte
            // pieces has a first fragment announcing 84471, so remaining = 150000.
            var thislen = GetUInt32(packet, 6);
            var fraglen = (uint)(messagelen - CTRL_FRAGMENT_HDR_SIZE);
            var remaining = (ulong)thislen + fraglen;

            if (fragmentPacketPos == 0) // first fragment, save some info
            {
                // Keeps the whole message plus its 5 header bytes within the largest array
                // allowed.
                if (remaining > (ulong)(Array.MaxLength - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                {
                    Log.Debug(_debugName.CreateCallerLog($"Too large fragmented packet"));
                    fragmentPacket = null;
                    break;
                }
                fragmentSubtype = packet[4];
                fragmentCompression = packet[5];
                fragmentTotalLength = (uint)remaining;
                // The buffer grows as fragments arrive, up to the announced total length.
                fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fraglen];
            }
            else if (packet[4] != fragmentSubtype
                     || packet[5] != fragmentCompression
                     || (fragmentTotalLength - fragmentPacketPos != remaining))
            {
                Log.Debug(_debugName.CreateCallerLog($"Out of order fragment"));
                fragmentPacketPos = 0;
                fragmentPacket = null;
                break;
            }

            // The buffer doubles but is capped at the full size and never made smaller than this
            // fragment's end. For 150000 bytes the sizes run 65534, then max(131063, min(131068,
            // 150005)) = 131068, then 150005.
            var fragmentEnd = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)(fragmentPacketPos + fraglen);
            if (fragmentPacket.Length < fragmentEnd)
            {
                var fullSize = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)fragmentTotalLength;
                var newSize = Math.Max(fragmentEnd, (int)Math.Min((long)fragmentPacket.Length * 2, fullSize));
                Array.Resize(ref fragmentPacket, newSize);
            }

            // Data starts at offset 10, after the header and subheader, and goes after the 5-byte
            // header in the buffer.
            Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos, fraglen);
            fragmentPacketPos += fraglen;

            if (fragmentPacketPos == fragmentTotalLength)
            {
                // Builds a normal control header so the joined message is handled like an
                // unfragmented packet of the inner subtype; the call uses checkHeader false, so
                // the zeroed length is not checked.
                fragmentPacket[0] = VpnTypeCtrl;
                fragmentPacket[1] = fragmentSubtype;
                fragmentPacket[2] = fragmentPacket[3] = 0; // Length field is too small for the reassembled packet, so it is not checked.
                fragmentPacket[4] = fragmentCompression;
                HandleControlPacket(fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentTotalLength);
                // Reset after dispatch, so the next fragment starts a new message.
                fragmentPacketPos = 0;
                fragmentPacket = null;
            }

            break;
        case VpnSubTypeIpStates:
            break;
        case VpnSubTypeAppHealth:
            // With one gateway there is nowhere to switch to, so health reports are ignored.
            if (Gateways.Count <= 1)
            {
                break; // Apphealth only makes sense with more than one gateway.
            }

            // A 9-byte payload: byte 4 is not read, bytes 5–8 hold the total app count and bytes
            // 9–12 the unhealthy count, both big-endian.
            if (messagelen == 9)
            {
                _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                _currentVpnGateway.AppsHealthTime = DateTime.Now;
                Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                // When a better gateway exists, the device is asked to reconnect this site.
                if (!CheckAppHealth())
                {
                    _vpnDevice.ReconnectSite(this);
                }
            }
            else
            {
                Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
            }
            break;
        }
    }

    /// <summary>
    /// First clears health reports older than 600 seconds, then returns false when any gateway not
    /// marked dead within 120 seconds has fewer unhealthy apps than the current one. Example: the
    /// current gateway reports 3, another reported 0 and hasn't failed recently, so the result is
    /// false. A cleared report counts as 0, so it can trigger a switch.
    /// </summary>
    public bool CheckAppHealth()
    {
        const int RESET_GW_HEALTH_TIMEOUT_SECONDS = 600;
        const int SELECT_ANOTHER_GW_TIMEOUT_SECONDS = 120;

        var now = DateTime.Now;
        foreach (var gw in Gateways)
        {
            if (gw.AppsHealthTime > DateTime.MinValue
                && now.Subtract(gw.AppsHealthTime).TotalSeconds > RESET_GW_HEALTH_TIMEOUT_SECONDS)
            {
                Log.Info(_debugName.CreateCallerLog($"Reset AppHealth for gateway with id '{gw.Id}'"));
                gw.AppsTotal = 0;
                gw.AppsUnhealthy = 0;
                gw.AppsHealthTime = DateTime.MinValue;
            }
        }

        foreach (var gw in Gateways)
        {
            if (now.Subtract(gw.DeadAt).TotalSeconds > SELECT_ANOTHER_GW_TIMEOUT_SECONDS
                && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
            {
                Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                return false; // Gateway unhealthy
            }
        }

        return true;
    }

    /// <summary>
    /// Big-endian read of bytes pos through pos+3; 00 00 01 2C gives 300.
    /// </summary>
    private uint GetUInt32(byte[] x, int pos)
    {
        return (uint)x[pos] << 24 | (uint)x[pos + 1] << 16
            | (uint)x[pos + 2] << 8 | x[pos + 3];
    }

    /// <summary>
    /// Removes old routes missing from the new list, adds new routes missing from both the old list
    /// and the static Routes, then keeps the new list. Example: old [a, b] and new [b, c] remove a
    /// and add c.
    /// </summary>
    void UpdateDynamicRoutes(List<string> routes, bool excluded)
    {
        var oldRoutes = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;

        foreach (var route in oldRoutes)
            if (!routes.Exists(x => x.Equals(route)))
            {
                Log.Debug(_debugName.CreateCallerLog($"Route '{route}' was removed, removing from SdpProxy"));
                if (excluded)
                    _vpnDevice.RemoveSiteExcludedRoute(ProxySiteId, route);
                else
                    _vpnDevice.RemoveSiteRoute(ProxySiteId, route);
            }
        foreach (var route in routes)
            if (!oldRoutes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
            {
                Log.Debug(_debugName.CreateCallerLog($"Route '{route}' was added, updating in SdpProxy"));
                if (excluded)
                    _vpnDevice.AddSiteExcludedRoute(ProxySiteId, route);
                else
                    _vpnDevice.AddSiteRoute(ProxySiteId, route);
            }

        if (excluded)
            _dynamicExcludedRoutes = routes;
        else
            _dynamicRoutes = routes;
    }

    /// <summary>
    /// Sends text as a JSON-RPC control packet. It tries zlib above 100 bytes, refuses DTLS
    /// payloads over one TLS record, and splits messages over 65535 bytes into fragments. It
    /// returns false on a size refusal or any short write.
    /// </summary>
    public bool SendTo(string msg)
    {
        var strbytes = System.Text.Encoding.UTF8.GetBytes(msg);
        var msgBytes = strbytes.Length;

        var buf = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + msgBytes];
        buf[0] = VpnTypeCtrl;
        buf[1] = VpnSubTypeJsonRpc;
        buf[4] = Uncompressed;
        System.Buffer.BlockCopy(strbytes, 0, buf, 5, msgBytes);

        if (msgBytes > 100)
        {
            // Output is limited to the uncompressed length, so compressed data is used only when
            // shim_pack returns a positive size within the space already reserved.
            int packedBytes = SslWrapper.shim_pack(ZlibCompression, strbytes, msgBytes, buf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE,  msgBytes);
            if (packedBytes > 0)
            {
                msgBytes = packedBytes;
                buf[4] = ZlibCompression;
            }
        }
        // The length field counts the compression byte as well as the payload.
        msgBytes += CTRL_COMPRESSION_HDR_SIZE;

        // UdpOverTls record becomes too big if payload is even one byte over 16384-4 bytes.
        if (msgBytes + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
        {
            Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {msgBytes + CTRL_MSG_HDR_SIZE}"));
            return false;
        }

        // JSONRPC packets > 64K can not be sent as one packet (16 bit length field)
        // We need to defragment it on the receiving end
        bool success;
        if (msgBytes > (256 * 256 - 1))
        {
            success = true;
            var origPos = 0; // Where we are in the packet we're transferring
            // Fragments carry the compression code in their subheader, so only the data bytes are
            // split.
            msgBytes -= CTRL_COMPRESSION_HDR_SIZE; // origLen without compression header size
            var xmitbuf = new byte[MAX_PACKET_SIZE];

            // send the packet in pieces

            while (origPos < msgBytes)
            {
                xmitbuf[0] = VpnTypeCtrl;
                xmitbuf[1] = VpnSubTypeFragment;

                // how large is this fragment? Either ~ 64KB or the remaining data
                var fragLen = msgBytes - origPos;
                // Example: 150000 data bytes go out as 65529, 65529 and 18942, announcing 84471,
                // 18942 and 0 bytes still to follow.
                if (fragLen > MAX_FRAGMENT_DATA_LEN)
                    fragLen = MAX_FRAGMENT_DATA_LEN;

                // message len (inc. fragment headers)
                xmitbuf[2] = (byte)((fragLen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                // A full fragment gives 65529 + 6 = 65535, which is 0xFF 0xFF.
                xmitbuf[3] = (byte)((fragLen + CTRL_FRAGMENT_HDR_SIZE) % 256);

                // Fragment subheaders
                xmitbuf[4] = VpnSubTypeJsonRpc;   // type of packet
                xmitbuf[5] = buf[4];              // type of compression, as packed above

                // total len of remaining fragments, after this one
                var thisLen = msgBytes - origPos - fragLen;
                xmitbuf[6] = (byte)((thisLen >> 24) & 0xff); // total len of
                xmitbuf[7] = (byte)((thisLen >> 16) & 0xff); // fragment data pieces
                xmitbuf[8] = (byte)((thisLen >> 8) & 0xff);  // following this
                xmitbuf[9] = (byte)((thisLen) & 0xff);       // fragment

                // copy this fragment
                System.Array.Copy(buf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + origPos, xmitbuf, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragLen);

                // transmit, 10 is # of bytes in fragment headers
                var w = SslWrapper.shim_write(_tunnel, xmitbuf, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragLen, 0);
                // A short write stops the remaining fragments, and the method returns false.
                if (w != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragLen)
                {
                    success = false;
                    break; // do not continue fragmentation, something is wrong
                }

                // on to next fragment
                origPos += fragLen;
            }
        }
        else
        {
            // Single packet to send
            buf[2] = (byte)(msgBytes / 256);
            // The length covers the compression byte and the payload.
            buf[3] = (byte)(msgBytes % 256);

            success = SslWrapper.shim_write(_tunnel, buf, CTRL_MSG_HDR_SIZE + msgBytes, 0) == CTRL_MSG_HDR_SIZE + msgBytes;
        }
        return success;
    }

    /// <summary>
    /// Seconds passed to DNSLookup.Resolve and to shim_connect.
    /// </summary>
    private const int DnsTimeoutSeconds = 10;
    private const int ConnectTimeoutSeconds = 30;
}
