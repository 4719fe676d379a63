/*
 * Runs a native local proxy on a background thread and connects it to VPN sites taken from a JSON
 * deployment, so that proxied traffic is routed through per-site tunnels. Deploy parses the
 * deployment, and Redeploy clears the old gateways and starts one connection thread per site
 * through ReconnectSite. Each ConnectSite thread retries until it connects, then registers the
 * tunnel, its routes and its callbacks with the native proxy. Redeploy waits for the first
 * registered site, then pushes DNS servers, search domains and the PAC settings. Static native
 * callbacks find their managed objects through GCHandle params, and they report site closes, log
 * lines, errors and PAC URL changes back into this class. Logout tears down the gateways and
 * tunnels and puts back the OS proxy settings that were captured in the constructor.
 */
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Shared.Client.Logic.Components.Sites.Types;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Proxy
{
    public class ProxyVpnDevice : IVpnDevice
    {
        /// <summary>
        /// Parsed deployment now in use; null means nothing is deployed, and SetSiteStatus,
        /// Redeploy and ConnectSite all return early in that case.
        /// </summary>
        private VpnDeployment _vpnDeployment = null;
        /// <summary>
        /// Set while Deploy or Restart rebuilds the sites; VpnProxySiteClose reads it through
        /// IsRedeploying so it does not reconnect sites that are being torn down on purpose.
        /// </summary>
        private bool _redeploying = false;
        /// <summary>
        /// Guards the writes to _redeploying, so that Restart can test and set it as one step and
        /// two redeploys cannot run at once.
        /// </summary>
        private readonly object _redeployLock = new object();
        /// <summary>
        /// Per-site status table keyed by site name; the whole object is passed to
        /// OnSiteStatusChanged subscribers, and it is locked both for updates and for raising the
        /// event.
        /// </summary>
        private readonly Client.Logic.Components.Sites.Types.Sites _sites = new Client.Logic.Components.Sites.Types.Sites();
        /// <summary>
        /// Maps each site name to a site that has connected and been registered as a native
        /// gateway; sites that are still connecting are not in it, which is what the Redeploy wait
        /// loop counts on.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
        /// <summary>
        /// OS PAC script captured once in the constructor and handed to the native proxy as its
        /// current script.
        /// </summary>
        private readonly string _currentPacScript = string.Empty;
        /// <summary>
        /// Last policy PAC script pushed to the native proxy; it is compared so that an unchanged
        /// script is not pushed again, and it is reset when the policy has no PAC URL.
        /// </summary>
        private string _enforcePacScript = string.Empty;

        // These static members are necessary so that the GC will not collect the callbacks.
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;
        /// <summary>
        /// These static fields are shared by every instance, and each constructor replaces the
        /// auto-config handler and the captured OS config.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig = null;
        private static OsProxyConfig _currentOsProxyConfig = null;
        private static string _currentPacUrl = string.Empty;
        /// <summary>
        /// While true, ProxyPacUpdated only records the new URL and does not change the OS
        /// settings; Redeploy sets it during the connect phase.
        /// </summary>
        private static bool _proxyPacUpdateDisabled = false;
        /// <summary>
        /// Handle to the native proxy object; every SdpProxyWrapper call takes it, and it is freed
        /// only in the finalizer.
        /// </summary>
        private readonly nint _proxyPtr;
        private readonly Thread _sdpProxyThread;
        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        private bool _proxyRunning = false;
        private string _jsonDeployment;
        private string _p12;
        private string _ca;
        private string _ip4;
        private string _ip6;
        /// <summary>
        /// Cleared by Logout so that ConnectSite retry loops end and ReconnectSite does nothing;
        /// Redeploy sets it again.
        /// </summary>
        private bool _keepConnecting = true;
        /// <summary>
        /// Number of connection threads that are still running; it is changed only with Interlocked
        /// and read by the Redeploy wait loop.
        /// </summary>
        private int _connectingSites;
        private const string _debugName = "VPN Proxy Device";

        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
        {
            // This handle to the device is passed as the error callback parameter and is never
            // freed here, so the object stays reachable for native code.
            GCHandle gcSelf = GCHandle.Alloc(this);
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            // Passes the base port and the number of ports the native proxy may use; with the
            // defaults that is port 3128 and up to 10 ports.
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The native side gets the current managed log level as an int, and ProxyLog maps it
            // back to LogLevel.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Debug.Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(gcSelf));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;
            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") &&
                _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                _currentOsProxyConfig.AutoConfigUrl = "";
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
            // The captured config is what Logout restores, and its script becomes the native
            // proxy's base PAC script.
            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);
            // A default upstream proxy is set only when exactly one OS proxy is configured and it
            // is the enabled HTTP proxy, in the form server:port.
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                Debug.Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }
            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                // The bypass list is separated by semicolons; every entry except "<local>" is
                // passed on as a no-proxy regular expression.
                string[] nonOsProxyOverrides = _currentOsProxyConfig.ProxyOverride.Split(';');
                foreach (string nonOsProxyOverride in nonOsProxyOverrides)
                {
                    if (nonOsProxyOverride != "<local>")
                    {
                        Debug.Log.Info("Not using any proxy for hostnames or IPs matching: " + nonOsProxyOverride);
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, nonOsProxyOverride);
                    }
                }
            }
            Debug.Log.Info("Running Evsatix Sdp Proxy");
            // The native run loop blocks, so it gets its own background thread; SdpProxyLoop marks
            // _proxyRunning for the finalizer.
            _sdpProxyThread = new Thread(SdpProxyLoop)
            {
                IsBackground = true
            };
            _sdpProxyThread.Start();
        }

        /// <summary>
        /// Cleanup happens only while the loop thread is running: the proxy is stopped first, the
        /// thread is joined, and only then is the native object freed.
        /// </summary>
        ~ProxyVpnDevice()
        {
            // We need to make sure we don't delete the object during the SdpProxyLoop
            // Otherwise it leads to a memory access violation exception
            if (_proxyRunning && (_proxyPtr != IntPtr.Zero))
            {
                Debug.Log.Info("Stopping SdpProxy Loop Thread.");
                // Signal the SdpProxy Thread that it should stop running
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Debug.Log.Info("Waiting for SdpProxy loop thread to stop.");
                // Wait for it to exit before continuing the destructor
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Debug.Log.Info("SdpProxy loop thread stopped.");
            }
        }

        /// <summary>
        /// The IPv6 and IPv4 addresses are taken from the first sites that report them in Redeploy,
        /// and Logout clears them.
        /// </summary>
        public string Ip6 => _ip6;

        public string Ip4 => _ip4;

        public bool IsRedeploying => _redeploying;

        /// <summary>
        /// Native callback for control packets; param is the GCHandle to the VpnProxySite that
        /// ConnectSite allocated. The len bytes are copied out of native memory into a managed
        /// array before the site handles them, because buf is valid only during the call.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, nint buf, int len, nint param)
        {
            GCHandle gcSite = GCHandle.FromIntPtr(param);
            VpnProxySite site = (VpnProxySite)gcSite.Target;
            Debug.Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
            byte[] controlPacket = new byte[len];
            Marshal.Copy(buf, controlPacket, 0, len);
            site.HandleControlPacket(controlPacket, len, true);
        }

        /// <summary>
        /// Native callback for a gateway close; param is the GCHandle to the device that
        /// ConnectSite allocated, and a zero param is ignored.
        /// </summary>
        protected static void VpnProxySiteClose(long id, nint param)
        {
            if (param != IntPtr.Zero)
            {
                GCHandle gcSelf = GCHandle.FromIntPtr(param);
                ProxyVpnDevice self = (ProxyVpnDevice)gcSelf.Target;
                VpnProxySite site = self.GetProxySiteByVpnId(id);
                // A close during a redeploy, or for an id that is no longer registered, is
                // ignored; otherwise the site is marked Down and a new connection thread is
                // started.
                if (!self.IsRedeploying && site != null)
                {
                    Debug.Log.Info("Vpn Site '" + site.Name + "' closed. Reconnecting.");
                    self.SetSiteStatus(site.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                    self.ReconnectSite(site);
                }
            }
        }

        protected static void ProxyError(string message, nint param)
        {
            Debug.Log.Error(_debugName.CreateCallerLog("Error: " + message));
        }

        /// <summary>
        /// Maps the native int level back to LogLevel and logs under the device name; an unknown
        /// value is logged as a warning with the raw message.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            switch ((LogLevel)level)
            {
                case LogLevel.Debug:
                    Debug.Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                    break;

                case LogLevel.Dump:
                    Debug.Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                    break;

                case LogLevel.Error:
                    Debug.Log.Error(_debugName.CreateCallerLog(message ?? ""));
                    break;

                case LogLevel.Fatal:
                    Debug.Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                    break;

                case LogLevel.Info:
                    Debug.Log.Info(_debugName.CreateCallerLog(message ?? ""));
                    break;

                case LogLevel.Trace:
                    Debug.Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                    break;

                case LogLevel.Warn:
                    Debug.Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                    break;

                default:
                    Debug.Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message));
                    break;
            }
        }

        /// <summary>
        /// Native callback for a new PAC URL; an empty URL is ignored. The URL is always recorded
        /// so that Redeploy can replay it, but the OS settings are changed only when updates are
        /// not disabled.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                _currentPacUrl = pacurl;
                if (!_proxyPacUpdateDisabled)
                {
                    Debug.Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                    OsProxyConfig osProxyConfig = new OsProxyConfig()
                    {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true
                    };
                    _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
                }
            }
        }

        /// <summary>
        /// Linear scan under the map lock that returns the first site with the matching native id,
        /// or null when no registered site has it.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (var kvp in _vpnProxySites)
                {
                    if (kvp.Value.ProxySiteId == id)
                    {
                        return kvp.Value;
                    }
                }
            }
            return null;
        }

        public void Connect()
        {
        }

        public bool WritePacket(byte[] pkt, int len)
        {
            Debug.Log.Info("WritePacket: Do Nothing");
            return true;
        }

        /// <summary>
        /// Ignored when no deployment is active. ConvertToSiteStatus can return entries for more
        /// than one name; each one replaces the stored status, and then subscribers get the whole
        /// table with the current IPs.
        /// </summary>
        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
        {
            if (_vpnDeployment is null)
            {
                return;
            }

            Debug.Log.Info($"Update Site Status '{site}' - Status: {status}");
            lock (_sites)
            {
                Dictionary<string, SiteStatus> newStatus = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode);
                foreach (var keyValuePair in newStatus)
                {
                    string siteName = keyValuePair.Key;
                    SiteStatus siteStatus = keyValuePair.Value;
                    _sites.Statuses[siteName] = siteStatus;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, so it can block in Redeploy's connect wait;
        /// _redeploying stays set for the whole call, which keeps close callbacks from reconnecting
        /// sites.
        /// </summary>
        public void Deploy(string deploymentJson, string p12, string ca)
        {
            // A missing argument is only logged; the log shows the deployment and CA text but not
            // p12.
            if (deploymentJson is null || p12 is null || ca is null)
            {
                Debug.Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
                return;
            }
            // Exactly the same inputs skip the parse. After that, a deployment that equals the
            // current one by VpnDeployment.Equals is also skipped, even when p12 or ca changed.
            if (_vpnDeployment is not null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                return;
            }
            VpnDeployment deployment = Serializer.ToObject<VpnDeployment>(deploymentJson);
            if (deployment.Equals(_vpnDeployment))
            {
                return;
            }
            lock (_redeployLock)
            {
                _redeploying = true;
            }
            try
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = deployment;
                Redeploy(true);
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            // Masks token values in the debug copy only; for example "claimsToken":"abc" becomes
            // "claimsToken":"*". The unmasked message is what gets sent.
            string debugString = Regex.Replace(Serializer.ToJson(contract),
                @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""",
                @"""$1"":""*""");
            bool success = false;
            lock (_vpnProxySites)
            {
                // contract.SiteId must be the name of a registered site; otherwise the dictionary
                // indexer throws KeyNotFoundException.
                VpnProxySite specificSite = _vpnProxySites[contract.SiteId];
                Debug.Log.Debug($"SendToServer / {specificSite.Name} : {debugString}");
                success = specificSite.SendTo(Serializer.ToJson(contract.Message));
            }
            // The error event is raised outside the map lock, so handlers can call back into this
            // device without holding it.
            if (!success)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// Parses the reply text as JSON and passes it with the site name to
        /// OnControlChannelMessageReceived subscribers.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Debug.Log.Debug($"SendTo reply {msg}");
            JsonNode contract = Serializer.ToObject<JsonNode>(msg);
            OnControlChannelMessageReceived?.Invoke(site, contract);
        }

        /// <summary>
        /// Returns at once if a redeploy is already running; the check and the set happen under one
        /// lock, so only one caller starts the restart thread.
        /// </summary>
        public void Restart()
        {
            Debug.Log.Info("Restarting connection with all sites");
            lock (_redeployLock)
            {
                if (_redeploying)
                {
                    return;
                }

                _redeploying = true;
            }
            Thread redeploy = new Thread(() =>
            {
                try
                {
                    // Logout(false) only logs, since undeploy is false. The actual teardown of the
                    // old gateways and tunnels is done by Redeploy, which also keeps the existing
                    // status entries because newSites is false.
                    Logout(false);
                    Thread.Sleep(1000);
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });

            redeploy.Start();
        }

        /// <summary>
        /// With undeploy false, or with no active deployment, only the start and finish are logged.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Debug.Log.Info($"Logout undeploy={undeploy}");
            if (undeploy && _vpnDeployment != null)
            {
                // The deployment is held in a local and the fields are cleared first, so that
                // running ConnectSite threads and Redeploy's post-wait check see that nothing is
                // deployed.
                var deployment = _vpnDeployment;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;
                _keepConnecting = false; // This stops the reconnect sites thread to stop from restarting the vpn site connection events
                lock (deployment?.Sites)
                {
                    Debug.Log.Debug("Sites Logout");
                    foreach (var site in deployment?.Sites ?? new List<VpnSite>())
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            VpnProxySite proxySite = _vpnProxySites[site.Name];
                            if (proxySite != null)
                            {
                                Debug.Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                                // Each site is removed from the native proxy and given 500 ms
                                // before its logout and tunnel close.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                                Thread.Sleep(500);
                                proxySite.Logout();
                                proxySite.CloseTunnel(true);
                            }
                        }
                    }
                }
                // MarkAllSitesDown raises the event with the IP fields already null. After that,
                // the status table and the site map are emptied, taking the _sites lock before the
                // _vpnProxySites lock.
                MarkAllSitesDown();
                lock (_sites)
                {
                    _sites.Statuses.Clear();
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites.Clear();
                    }
                }
                // Allow leaving the new Pac Url set from the new Vpn Configuration if flag is enabled in the vpnConfiguration
                if (deployment.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(deployment.ProxyAutoConfigUrl))
                {
                    Debug.Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + deployment.ProxyAutoConfigUrl + "'");
                    OsProxyConfig osProxyConfig = new OsProxyConfig()
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = deployment.ProxyAutoConfigUrl
                    };
                    _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
                }
                else
                {
                    Debug.Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }
            Debug.Log.Info("Logout finished");
        }

        /// <summary>
        /// Changes the existing status objects in place rather than replacing them, then notifies
        /// subscribers with the same table.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var item in _sites.Statuses)
                {
                    item.Value.Host = null;
                    item.Value.Ip = null;
                    item.Value.Status = "disconnected";
                    item.Value.VpnErrorCode = VpnErrorCode.None;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// newSites true rebuilds the status table with one empty entry per deployed site name;
        /// false, used by Restart, keeps the current entries.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment is null)
            {
                Debug.Log.Warn("Deploy nothing");
                return;
            }
            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (VpnSite site in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[site.Name] = new SiteStatus();
                    }
                }
            }

            Debug.Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");
            string ip4 = null;
            string ip6 = null;
            // Turns reconnection back on after a Logout, before any connection thread is started.
            _keepConnecting = true;

            // Old gateways are cleared in the native proxy before new ones are added, so routes
            // for stale site IDs are dropped, and their tunnels are closed.
            lock (_vpnProxySites)
            {
                if (_vpnProxySites.Count > 0)
                {
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    foreach (VpnProxySite oldSite in _vpnProxySites.Values)
                    {
                        oldSite.CloseTunnel(false);
                    }
                    _vpnProxySites.Clear();
                }
            }

            foreach (VpnSite site in _vpnDeployment.Sites)
            {
                if (ip4 == null)
                    ip4 = site.Ip4;
                if (ip6 == null)
                    ip6 = site.Ip6;
                Debug.Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");
                // ReconnectSite increments _connectingSites before it returns, so the wait loop
                // below does not end before any thread has started.
                VpnProxySite proxySite = new VpnProxySite(site, this);
                ReconnectSite(proxySite);
                _ip4 = ip4;
                _ip6 = ip6;
            }

            Debug.Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // We need to wait for all sites to finish the connection process before we can modify the OS PAC File to avoid
            // the "Unable to deploy Vpn Configuration Due to not get the tunnel send endpoint when calling runCommand"
            // Inhibit the OS PAC File of being modified during the connection with multiple sites so we will have time to add the correct PAC File Content later
            _proxyPacUpdateDisabled = true;

            // This waits until at least one site has registered in the native proxy. It does not
            // wait for all of them. With no reachable site it loops for as long as a site is still
            // trying to connect; with no site, or once each has given up or been logged out, it
            // stops.
            bool connectInProgress = true;
            do
            {
                lock (_vpnProxySites)
                {
                    // The loop always sleeps at least once for 500 ms, then repeats only while no
                    // site is registered and some connection thread is still running.
                    connectInProgress = _vpnProxySites.Count == 0 && _connectingSites > 0;
                }
                Thread.Sleep(500);
            } while (connectInProgress);

            // A logout during the wait leaves nothing to set up.
            if (_vpnDeployment is null)
            {
                _proxyPacUpdateDisabled = false;
                return;
            }

            bool dnsRewrite = false;
            List<String> dnsRewriterIp4 = new List<string>();
            List<String> dnsRewriterDomains = new List<string>();
            if (_vpnDeployment.DnsServers != null)
            {
                foreach (string ip in _vpnDeployment.DnsServers)
                {
                    // Only IPv4 servers (entries without ':') are added, and only when an IPv4
                    // address was allocated; they also go into the rewriter list.
                    if ((ip.IndexOf(':') == -1) && (_ip4 != null))
                    {
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, ip);
                        dnsRewriterIp4.Add(ip);
                        Debug.Log.Info("Default DNS Server: " + ip);
                    }
                }
            }
            if (_vpnDeployment.SearchDomains != null)
            {
                foreach (string dom in _vpnDeployment.SearchDomains)
                {
                    // domains are IPv6-safe so check first
                    string dnsserver = string.Empty;
                    string domremain = dom;
                    // A domain of the form dns.server.<ip>.<domain> names a DNS server for that
                    // domain, and seeing one turns on the DNS rewriter.
                    if (dom.StartsWith("dns.server."))
                    {
                        dnsRewrite = true;
                        int offset = 11; // "dns.server.".Length
                        if (dom.IndexOf(':', offset) == -1)
                        {
                            // IPv4 so go on
                            int end = 0;
                            int start = offset;
                            while (end < 4 && (start = dom.IndexOf('.', start + 1)) != -1)
                            {
                                ++end;
                            }
                            domremain = dom.Substring(start + 1);
                            dnsserver = dom.Substring(offset, start - offset);
                            dnsRewriterDomains.Add(dom);
                        }
                        else
                        {
                            // IPv6, consume until "."
                            int end = dom.IndexOf('.', offset);
                            if (end != -1)
                            {
                                domremain = dom.Substring(end + 1);
                                dnsserver = dom.Substring(offset, end - offset);
                                dnsRewriterDomains.Add(dom);
                            }
                            else
                            {
                                domremain = string.Empty;
                                Debug.Log.Warn("Invalid DNS Search Domain: " + dom);
                            }
                        }
                    }
                    // The special names default and nxdomain count only after a dns.server prefix;
                    // a plain search domain named default is added as an ordinary search domain.
                    if (domremain != string.Empty)
                    {
                        if ((domremain == "default") && (dnsserver != string.Empty))
                        {
                            Debug.Log.Info("Found special DNS domain .default");
                            Debug.Log.Info("Default DNS Server: " + dnsserver);
                            SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsserver);
                            dnsRewriterIp4.Add(dnsserver);
                        }
                        else if ((domremain == "nxdomain") && (dnsserver != string.Empty))
                        {
                            Debug.Log.Info("Skipping special DNS domain .nxdomain");
                        }
                        else
                        {
                            // The server found in the prefix is only logged here. The full
                            // prefixed domains are passed to the rewriter as a comma-joined list,
                            // together with the default servers.
                            SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, domremain);
                            if (dnsserver != string.Empty)
                            {
                                Debug.Log.Info("DNS Server " + dnsserver + " will be used for Domain: " + domremain);
                            }
                            else
                            {
                                Debug.Log.Info("DNS Domain " + domremain + " added");
                            }
                        }
                    }
                }
            }
            string strDnsRewriterIp4 = string.Join(",", dnsRewriterIp4);
            string strDnsRewriterDomains = string.Join(",", dnsRewriterDomains);
            if (dnsRewrite)
            {
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, strDnsRewriterIp4, strDnsRewriterDomains);
            }

            // Allow OS PAC File changes to all sites by setting _proxyPacUpdateDisabled to false
            _proxyPacUpdateDisabled = false;
            /* Build a proper PAC File content by calling ProxyPacUpdated */
            ProxyPacUpdated(_currentPacUrl);

            // Check vpnConfiguration for Proxy Auto Config. If present, overwrite OS PAC file.
            // Move this part of the code here is on purpose, if do it in the constructor it will lead to inestability
            // because the code get executed even when the client app get started and no Vpn Configuration is in use yet.
            if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
            {
                Debug.Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
                OsProxyConfig osProxyConfig = new OsProxyConfig()
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
                };
                string enforceProxyAutoConfigUrlScript = osProxyConfig.GetProxyAutoConfigScript();

                Debug.Log.Debug("Pac File Content " + enforceProxyAutoConfigUrlScript);
                // The policy script is pushed only when it differs from the last one pushed, so an
                // unchanged policy causes no native update.
                if (_enforcePacScript != enforceProxyAutoConfigUrlScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, enforceProxyAutoConfigUrlScript);
                    _enforcePacScript = enforceProxyAutoConfigUrlScript;
                }
            }
            else
                _enforcePacScript = string.Empty;
        }

        /// <summary>
        /// Does nothing after Logout. A site that is already registered (ProxySiteId other than -1)
        /// is first removed from the native proxy and has its tunnel closed, and then a new
        /// connection thread is started.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {

            if (!_keepConnecting)
                return;

            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Debug.Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            // The counter is raised before the thread starts and lowered when ConnectSite returns
            // for any reason: connected, fatal certificate error, logout, or no deployment.
            Interlocked.Increment(ref _connectingSites);
            Thread reconnect = new Thread(() =>
            {
                ConnectSite(site);
                Interlocked.Decrement(ref _connectingSites);
            })
            {
                IsBackground = true
            };
            reconnect.Start();
            // Staggers connection threads by 50 ms per site.
            Thread.Sleep(50);
        }

        private void ConnectSite(VpnProxySite site)
        {
            // The deployment is checked only once, at the start; after that the loop is ended only
            // by _keepConnecting or by an outcome of Connect.
            VpnDeployment deployment = _vpnDeployment;
            if (deployment is null)
            {
                Debug.Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }
            while (_keepConnecting)
            {
                // Uses the current _p12 and _ca on each attempt, so a Deploy that replaces them is
                // picked up by the next retry.
                VpnErrorCode vpnError = site.Connect(_p12, _ca);
                if (vpnError == VpnErrorCode.None)
                {
                    Debug.Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                    // These handles become the callback params: the site handle for control
                    // packets, and the device handle for close events.
                    GCHandle gcSite = GCHandle.Alloc(site);
                    GCHandle gcSelf = GCHandle.Alloc(this);
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name ?? "", site.Ip4 ?? "", site.Ip6 ?? "", site.Tunnel, vpnCtrlCallback, GCHandle.ToIntPtr(gcSite), vpnCloseCallback, GCHandle.ToIntPtr(gcSelf));
                    Debug.Log.Info("Site '" + site.Name + "' registered in SdpProxy");
                    lock (_vpnProxySites)
                    {
                        // The site is added to the map only after its native gateway id is set,
                        // and this is the point at which Redeploy's wait loop can end.
                        _vpnProxySites[site.Name] = site;
                    }
                    Debug.Log.Info("Registering routes for '" + site.Name + "'");
                    foreach (String route in site.Routes)
                    {
                        string[] toks = route.Split('/');
                        if (((toks[0].IndexOf(':') != -1) && (site.Ip6 != null)) ||
                            ((toks[0].IndexOf(':') == -1) && (site.Ip4 != null)))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Debug.Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }
                    foreach (String route in site.ExcludedRoutes)
                    {
                        string[] toks = route.Split('/');
                        if (((toks[0].IndexOf(':') != -1) && (site.Ip6 != null)) ||
                            ((toks[0].IndexOf(':') == -1) && (site.Ip4 != null)))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Debug.Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                        }
                    }
                    // Dynamic routes are registered exactly like static routes and differ only in
                    // the log text.
                    foreach (String route in site.DynamicRoutes)
                    {
                        string[] toks = route.Split('/');
                        if (((toks[0].IndexOf(':') != -1) && (site.Ip6 != null)) ||
                            ((toks[0].IndexOf(':') == -1) && (site.Ip4 != null)))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Debug.Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }
                    }
                    break;
                }
                // Certificate, CRL and server-name errors end the retries for this site; any other
                // error is retried after 2 seconds while _keepConnecting stays true.
                switch (vpnError)
                {
                    case VpnErrorCode.BadClientCertificate:
                    case VpnErrorCode.BadServerCertificate:
                    case VpnErrorCode.BadCACertificate:
                    case VpnErrorCode.ServerNameError:
                    case VpnErrorCode.CrlMissing:
                    case VpnErrorCode.CrlCertRevoked:
                        Debug.Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                        return;
                    default: break;
                }
                // We are here because a connecting error has happened.
                Thread.Sleep(2000);
            }
        }

        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] addressAndPrefix = route.Split('/');
                Debug.Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, addressAndPrefix[0], addressAndPrefix[1], siteId);
            }
        }

        /// <summary>
        /// Same address/prefix split as AddSiteRoute, but it registers a route that the site must
        /// not carry.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] addressAndPrefix = route.Split('/');
                Debug.Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, addressAndPrefix[0], addressAndPrefix[1], siteId);
            }
        }


        /// <summary>
        /// Removes a route added by AddSiteRoute, using the same address/prefix split and site id.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] addressAndPrefix = route.Split('/');
                Debug.Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, addressAndPrefix[0], addressAndPrefix[1], siteId);
            }
        }
        /// <summary>
        /// Removes an excluded route, using the same address/prefix split and site id as
        /// AddSiteExcludedRoute.
        /// </summary>
        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] addressAndPrefix = route.Split('/');
                Debug.Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, addressAndPrefix[0], addressAndPrefix[1], siteId);
            }
        }

        /// <summary>
        /// Blocks in the native run call for the life of the proxy; _proxyRunning is true only
        /// during that call, and the finalizer reads it to decide whether to stop and free.
        /// </summary>
        private void SdpProxyLoop()
        {
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero)
            {
                // A nonzero return from the run call is treated as an abnormal end and logged as
                // an error.
                if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
                {
                    Debug.Log.Error(_debugName.CreateCallerLog("SdpProxy Aborted!"));
                }
            }
            _proxyRunning = false;
        }
    }
}
