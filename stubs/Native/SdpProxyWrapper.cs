// Stand-in for the native SDP proxy library that ProxyVpnDevice calls. It keeps the gateways the
// device registers and hands each registered tunnel's control packets to the control callback
// and its end to the close callback; sdp_proxy_run blocks until sdp_proxy_stop. The HTTP proxy,
// DNS and routing of the real library are not rebuilt: their settings are only logged.
using System.Runtime.InteropServices;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Proxy;

public static class SdpProxyWrapper
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCtrlCallback(long id, nint buf, int len, nint param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCloseCallback(long id, nint param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyLogCallback(string message, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyErrorCallback(string message, nint param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyPacCallback(string pacurl);

    private class Proxy
    {
        public readonly ManualResetEventSlim Stopped = new();
        public readonly Dictionary<long, uint> Gateways = [];
        public long LastSiteId;
    }

    public static nint sdp_proxy_new() => GCHandle.ToIntPtr(GCHandle.Alloc(new Proxy()));

    public static void sdp_proxy_free(nint proxy) => GCHandle.FromIntPtr(proxy).Free();

    public static int sdp_proxy_run(nint proxy)
    {
        Get(proxy).Stopped.Wait();
        return 0;
    }

    public static void sdp_proxy_stop(nint proxy) => Get(proxy).Stopped.Set();

    public static void sdp_proxy_reset(nint proxy)
    {
        var state = Get(proxy);
        lock (state)
        {
            foreach (var tunnel in state.Gateways.Values)
            {
                SslWrapper.Attach(tunnel, null, null);
            }

            state.Gateways.Clear();
        }
    }

    public static void sdp_proxy_set_listen_host(nint proxy, string host) => Record(proxy, $"listen host {host}");
    public static void sdp_proxy_set_pac_listen_host(nint proxy, string host) => Record(proxy, $"PAC listen host {host}");
    public static void sdp_proxy_set_listen_port_range(nint proxy, ushort port, sbyte maxPorts) => Record(proxy, $"listen port {port}+{maxPorts}");
    public static void sdp_proxy_set_pac_listen_port_range(nint proxy, ushort port, sbyte maxPorts) => Record(proxy, $"PAC listen port {port}+{maxPorts}");
    public static void sdp_proxy_set_logcallback(nint proxy, ProxyLogCallback callback, int level) => Record(proxy, $"log level {level}");
    public static void sdp_proxy_set_errorcallback(nint proxy, ProxyErrorCallback callback, nint param) => Record(proxy, "error callback");
    public static void sdp_proxy_set_paccallback(nint proxy, ProxyPacCallback callback) => Record(proxy, "PAC callback");
    public static void sdp_proxy_set_current_pac_script(nint proxy, string script) => Record(proxy, "PAC script");
    public static void sdp_proxy_update_current_pac_script(nint proxy, string script) => Record(proxy, "PAC script update");
    public static void sdp_proxy_set_default_proxy(nint proxy, string hostColonPort) => Record(proxy, $"default proxy {hostColonPort}");
    public static void sdp_proxy_add_noproxy_regexp(nint proxy, string regexp) => Record(proxy, $"no proxy {regexp}");
    public static void sdp_proxy_add_dns_server(nint proxy, string ip) => Record(proxy, $"DNS server {ip}");
    public static void sdp_proxy_add_dns_search_domain(nint proxy, string domain) => Record(proxy, $"DNS search domain {domain}");
    public static void sdp_proxy_setup_dns_rewriter(nint proxy, string ip4, string domains) => Record(proxy, $"DNS rewriter {ip4} {domains}");
    public static void sdp_proxy_add_route(nint proxy, string address, string prefixLength, long siteId) => Record(proxy, $"route {address}/{prefixLength} via {siteId}");
    public static void sdp_proxy_del_route(nint proxy, string address, string prefixLength, long siteId) => Record(proxy, $"no route {address}/{prefixLength} via {siteId}");
    public static void sdp_proxy_add_excluded_route(nint proxy, string address, string prefixLength, long siteId) => Record(proxy, $"excluded route {address}/{prefixLength} via {siteId}");
    public static void sdp_proxy_del_excluded_route(nint proxy, string address, string prefixLength, long siteId) => Record(proxy, $"no excluded route {address}/{prefixLength} via {siteId}");

    /// <summary>
    /// Registers a site's tunnel; its control packets go to ctrlCallback and its end to
    /// closeCallback, with the returned site id.
    /// </summary>
    public static long sdp_proxy_add_gateway(nint proxy, string name, string ip4, string ip6, uint tunnel, VpnCtrlCallback ctrlCallback,
        nint ctrlParam, VpnCloseCallback closeCallback, nint closeParam)
    {
        var state = Get(proxy);
        long siteId;
        lock (state)
        {
            siteId = ++state.LastSiteId;
            state.Gateways[siteId] = tunnel;
        }

        Log.Debug($"[proxy] site '{name}' ({ip4}, {ip6}) on tunnel {tunnel} is site {siteId}");
        SslWrapper.Attach(tunnel, packet =>
        {
            var buffer = Marshal.AllocHGlobal(packet.Length);
            try
            {
                Marshal.Copy(packet, 0, buffer, packet.Length);
                ctrlCallback(siteId, buffer, packet.Length, ctrlParam);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }, () => closeCallback(siteId, closeParam));
        return siteId;
    }

    public static void sdp_proxy_del_gateway(nint proxy, long siteId)
    {
        var state = Get(proxy);
        lock (state)
        {
            if (state.Gateways.Remove(siteId, out var tunnel))
            {
                SslWrapper.Attach(tunnel, null, null);
            }
        }
    }

    private static Proxy Get(nint proxy) => (Proxy)GCHandle.FromIntPtr(proxy).Target!;

    private static void Record(nint proxy, string setting) => Log.Debug($"[proxy] {setting}");
}
