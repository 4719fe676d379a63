/*
 * Defines how the client reads facts about its device, OS, network and user. Default members
 * return neutral values such as false, zero, empty lists or a direct call, so platforms override
 * only what they support. Extension adds derived helpers: filtered DNS suffixes, and a logging
 * snapshot that also records whether a system proxy applies. DeviceInfo and
 * LoggableSystemInfoContract are plain data holders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface ISystemInformationProvider
    {
        DeviceInfo DeviceInfo { get; }

        Os OsInformation { get; }

        ComparableList GetMacAddresses();

        ComparableList GetFilteredMacAddresses();

        IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

        IEnumerable<string> GetDnsSuffixes();

        bool IsAdmin();

        string GetClientVersion();

        string GetLocale();

        bool IsFirewallEnabled();

        ComparableDictionary GetCustomClaims();

        // For web only:  We need some values from JavaScript that are not available in WebAssembly
        void SetWebInformation(string locale, string osName, string deviceId, object browser) { }

        bool IsElevated() => false;

        IEnumerable<(string, string)> GetCustomSystemInformation(IEnumerable<System.Uri> dnsAddressesToResolve)
        {
            return new List<(string, string)>();
        }

        bool IsMultiUser() => false;

        bool IsAlwaysOn() => false;

        string GetCurrentUser() => string.Empty;

        /// <summary>
        /// Reads as 0 and ignores writes unless an implementation overrides it.
        /// </summary>
        int SystemIdleTime { get => 0; set { } }

        IEnumerable<System.IO.FileInfo> GetConfigFiles() => new List<System.IO.FileInfo>();

        IEnumerable<(string Name, string Path)> GetLogPaths();

        /// <summary>
        /// By default the function simply runs on the calling thread.
        /// </summary>
        T RunAsClient<T>(System.Func<T> func) => func();
    }

    public static class Extension
    {
        public static IEnumerable<string> GetFilteredDnsSuffixes(this ISystemInformationProvider provider)
        {
            // Drops null, empty and single-dot suffixes; for example, 'corp.local', '' and '.'
            // yield only 'corp.local'.
            return provider.GetDnsSuffixes().Where(x => !string.IsNullOrEmpty(x) && x != ".");
        }

        private static bool IsProxyEnabled()
        {
            try
            {
                // The URL is never contacted; it is only handed to the proxy lookup.
                var testUrl = new System.Uri("http://www.evsatix.com");

                var proxy = System.Net.WebRequest.DefaultWebProxy;
                var actualProxy = proxy?.GetProxy(testUrl);

                // A proxy that returns the same URI means direct access, so that case, a null
                // proxy and a null result all count as disabled.
                return actualProxy != null && actualProxy != testUrl;
            }
            catch (System.Exception e)
            {
                // Failures are logged at info level and reported as no proxy, so building the log
                // contract does not throw here.
                Log.Info($"Failed to get proxy info. {e.Message}");
                return false;
            }
        }

        public static LoggableSystemInfoContract GetLoggableSystemInfoContract(
            this ISystemInformationProvider provider)
        {
            // Each call queries the provider again; nothing is cached between calls.
            return new LoggableSystemInfoContract
            {
                Os = provider.OsInformation,
                Username = provider.GetCurrentUser(),
                IsAdmin = provider.IsAdmin(),
                IsElevated = provider.IsElevated(),
                ClientVersion = provider.GetClientVersion(),
                Locale = provider.GetLocale(),
                IsMultiUser = provider.IsMultiUser(),
                IsAlwaysOn = provider.IsAlwaysOn(),
                CustomClaims = provider.GetCustomClaims(),
                IsFirewallEnabled = provider.IsFirewallEnabled(),
                ProxyEnabled = IsProxyEnabled(),
            };
        }
    }
    
    public class LoggableSystemInfoContract
    {
        /// <summary>
        /// Init-only properties: values are fixed when the object is created, as in
        /// GetLoggableSystemInfoContract.
        /// </summary>
        public Os Os { get; init; }
        public string Username { get; init; }
        public bool IsAdmin { get; init; }
        public bool IsElevated { get; init; }
        public string ClientVersion { get; init; }
        public string Locale { get; init; }
        public bool IsMultiUser { get; init; }
        public bool IsAlwaysOn { get; init; }
        public Dictionary<string, object> CustomClaims { get; init; }
        public bool IsFirewallEnabled { get; init; }
        public bool ProxyEnabled { get; init; }
    }

    public class DeviceInfo
    {
        public string DeviceId;
        public string MachineName;
        public string Platform;
    }
}
