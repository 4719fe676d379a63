/*
 * Builds the claim dictionaries a client reports about its device. Sources are fixed system facts
 * from an ISystemInformationProvider, environment variables, a managed app config, and single
 * on-demand values answered by an IOnDemandClaimProvider. GetSystemClaims writes provider custom
 * claims first, then environment claims for service-type clients, then the fixed keys, so later
 * writes replace earlier ones with the same key. ProcessManagedAppConfig stores a provisioned JSON
 * config on the settings manager, and ManagedAppConfigDeviceClaims later turns that stored config
 * into claims. RenewAndMigrateClaims rebuilds a token from fresh system claims and carries over
 * only the keys in MigrateKeys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using JetBrains.Annotations;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.DeviceClaims
{
    public static class DeviceClaimCollector
    {
        /// <summary>
        /// Keys written by GetSystemClaims; they are assigned after custom and environment claims,
        /// so they replace any earlier entry with the same key.
        /// </summary>
        private const string NameAdminClaim = "isUserAdmin";
        private const string NameClientVersion = "clientVersion";
        private const string NameOs = "os";
        private const string NameLocale = "language";
        private const string NameFirewallEnabled = "isFirewallEnabled";
        private const string NameMacAddresses = "macAddresses";
        private const string NameDnsSuffixes = "dnsSuffixes";
        private const string NameClientIps = "clientIPs";
        private const string NameMultiUser = "isMultiUser";
        private const string NameIsAlwaysOn = "isAlwaysOn";
        private const string NameClientType = "clientType";
        
        // SYD-5793 keys that need to be persisted across a token renewal and migrated from the old token to the new one
        private static readonly List<string> MigrateKeys = new() { "reason" };

        /// <summary>
        /// Environment variables whose names start with this prefix become claims in
        /// GetEnvironmentVariableClaims; the field is public and mutable, so changing it affects
        /// every later call.
        /// </summary>
        public static string ClaimPrefix = "EVSATIX_CLAIM_";
        public static string ManagedAppConfigMainKey = "ag_config";
        /// <summary>
        /// Key inside the managed app config whose value holds semicolon-separated profile links,
        /// read by ProcessManagedAppConfig.
        /// </summary>
        public static string ManagedAppConfigControllerUrl = "ag_url";
        /// <summary>
        /// Claim key for the current user name; GetSystemClaims only writes it when the provider
        /// returns a non-empty name.
        /// </summary>
        public static string CurrentUser = "currentUser";

        /// <summary>
        /// Service, Uninstall and User count as service types; only these receive
        /// environment-variable claims in GetSystemClaims.
        /// </summary>
        public static bool IsServiceType(this ClientType clientType) => clientType is ClientType.Service or ClientType.Uninstall or ClientType.User;
        
        public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider, ClientType clientType)
        {
            // Starts from the provider's custom claims, or from an empty dictionary when the
            // provider returns null.
            var data = systemInformationProvider.GetCustomClaims() ?? new Dictionary<string, object>();

            if (clientType.IsServiceType())
            {
                var customClaims = GetEnvironmentVariableClaims();
                foreach (var customClaim in customClaims)
                {
                    // Indexer assignment, so an environment claim replaces a custom claim with the
                    // same name instead of throwing.
                    data[customClaim.Key] = customClaim.Value;
                }
            }
            
            var isAdmin = systemInformationProvider.IsAdmin();
            data[NameAdminClaim] = isAdmin;
            
            var clientVersion = systemInformationProvider.GetClientVersion();
            data[NameClientVersion] = clientVersion;
            
            var os = systemInformationProvider.OsInformation;
            data[NameOs] = os;

            var locale = systemInformationProvider.GetLocale();                
            data[NameLocale] = locale;

            var isFirewallEnabled = systemInformationProvider.IsFirewallEnabled();
            data[NameFirewallEnabled] = isFirewallEnabled;

            var macList = systemInformationProvider.GetFilteredMacAddresses();
            data[NameMacAddresses] = macList;
            // A DNS suffix failure only logs a warning, so the dnsSuffixes key is absent from the
            // result rather than present with an empty list.
            try
            {
                var dnsSuffixes = new ComparableList(systemInformationProvider.GetFilteredDnsSuffixes());
                data[NameDnsSuffixes] = dnsSuffixes;
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to collect DNS suffixes: {ex.Message}");
            }

            data[NameMultiUser] = systemInformationProvider.IsMultiUser();
            data[NameIsAlwaysOn] = systemInformationProvider.IsAlwaysOn();

            // User and WebWorker clients report an empty IP list instead of enumerating network
            // interfaces.
            var ipAddresses = clientType is ClientType.User or ClientType.WebWorker ? new ComparableList() : GetClientIps();
            data[NameClientIps] = ipAddresses;

            // The enum name is lower-cased, e.g. ClientType.WebWorker is reported as "webworker".
            data[NameClientType] = clientType.ToString().ToLower();
            
            var currentUser = systemInformationProvider.GetCurrentUser();
            if (!string.IsNullOrEmpty(currentUser))
            {
                data[CurrentUser] = currentUser;
            }

            return new ComparableDictionary(data);
        }

        /// <summary>
        /// Maps the contract's Command to one provider call, passing the "path" or "name"
        /// parameter. An unknown command returns null. Any exception, including one from a
        /// parameter lookup, is logged with the claim name and also returns null, so callers cannot
        /// tell failure from an unknown command.
        /// </summary>
        public static object GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider, OnDemandClaimContract onDemandClaim)
        {
            try
            {
                switch (onDemandClaim.Command)
                {
                    case "fileExists":
                        return onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]);
                    case "fileSize":
                        return onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]);
                    case "fileCreated":
                        return onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]);
                    case "fileUpdated":
                        return onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]);
                    case "fileVersion":
                        return onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]);
                    case "fileSha512":
                        return onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]);
                    case "processRunning":
                        return onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]);
                    case "processList":
                        // Process names are de-duplicated before wrapping, so a process with
                        // several running instances appears once.
                        return new ComparableList(onDemandClaimProvider.ProcessList().Distinct().ToList());
                    case "serviceRunning":
                        return onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]);
                    case "serviceList":
                        return onDemandClaimProvider.ServiceList();
                    case "regExists":
                        return onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]);
                    case "regQuery":
                        return onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]);
                    default:
                        break;
                }
            }
            catch (Exception exception)
            {
                Log.Warn($"On-demand claim '{onDemandClaim.ClaimName}' retrieval failed with error. Reason: {exception.Message}");
            }
            return null;
        }

        /// <summary>
        /// Builds a new token from freshly collected system claims and carries over only the keys
        /// listed in MigrateKeys that exist in the old token's Plain values. Every other old claim
        /// is dropped.
        /// </summary>
        public static DeviceClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider, DeviceClaimsToken oldToken, ClientType clientType)
        {
            var newToken = new DeviceClaimsToken();
            var systemClaims = systemInformationProvider.GetSystemClaims(clientType);
            newToken.AddClaims(systemClaims);
            foreach (var key in MigrateKeys)
            {
                if (oldToken.Plain.TryGetValue(key, out var value))
                {
                    newToken.AddClaim(key, value);
                }
            }
            return newToken;
        }

        /// <summary>
        /// Collects the unicast addresses of the machine's active interfaces as strings for the
        /// clientIPs claim.
        /// </summary>
        private static ComparableList GetClientIps()
        {
            var ipAddresses = new List<string>();

            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                // Only interfaces that are Up are used, and any whose lower-cased name contains
                // "teredo" is skipped.
                foreach (var networkInterface in networkInterfaces.Where(i => i.OperationalStatus == OperationalStatus.Up && !i.Name.ToLower().Contains("teredo")))
                {
                    ipAddresses.AddRange(networkInterface.GetIPProperties().UnicastAddresses
                        .Where(ipInfo => !ipInfo.Address.IsIPv6LinkLocal && !IPAddress.IsLoopback(ipInfo.Address) && !ipInfo.Address.ToString().StartsWith("169.254."))
                        .Select(ipInfo => ipInfo.Address.ToString()));
                }
            }
            catch (NetworkInformationException e)
            {
                // Only NetworkInformationException is caught; addresses already gathered from
                // earlier interfaces are still returned.
                Log.Warn($"Unable to get client IPs for device claims: {e.GetMessage()}");
            }

            // Distinct removes an address that appears on more than one interface.
            return new ComparableList(ipAddresses.Distinct().ToList());
        }

        /// <summary>
        /// Returns the physical addresses of non-loopback interfaces. The optional delegate lets
        /// the caller supply the interfaces instead of the system enumeration.
        /// </summary>
        public static ComparableList GetMacAddresses(Func<IEnumerable<NetworkInterface>> getNetworkFilters = null)
        {
            try
            {
                var networkInterfaces = getNetworkFilters != null ? getNetworkFilters() : NetworkInterface.GetAllNetworkInterfaces();
                // Interfaces with an empty physical address and loopback interfaces are excluded.
                // Sorting by Id keeps the order stable between calls, and Distinct removes
                // repeated addresses.
                var macAddresses = networkInterfaces
                    .Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) &&
                                  nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderBy(nic => nic.Id)
                    .Select(nic => nic.GetPhysicalAddress().ToString())
                    .Distinct();
                return new ComparableList(macAddresses);
            }
            catch (NetworkInformationException e)
            {
                Log.Warn($"Unable to collect Mac address for device claims: {e.GetMessage()}");
            }
            // Reached only after a NetworkInformationException; the result is then an empty list.
            return new ComparableList();
        }

        [PublicAPI]
        public static Dictionary<string, object> ManagedAppConfigDeviceClaims(this ISettingsManager settingsManager)
        {
            var deviceClaims = new Dictionary<string, object>();
            var config = settingsManager.ManagedAppConfig;
            if (!string.IsNullOrEmpty(config))
            {
                try
                {
                    // The config must be a flat JSON object of string values; only FormatException
                    // is caught here, so other exceptions from deserialization reach the caller.
                    var deserializedConfig = Serializer.ToObject<Dictionary<string, string>>(config);
                    foreach (var key in deserializedConfig.Keys)
                    {
                        // Drops controller keys such as ag_url and ag_config, so only
                        // customer-defined entries become claims.
                        if (!key.StartsWith("ag_", StringComparison.InvariantCulture))
                        {
                            // Add cannot hit a duplicate key because the keys come from another
                            // dictionary.
                            deviceClaims.Add(key, deserializedConfig[key]);
                        }
                    }
                }
                catch (FormatException ex)
                {
                    Log.Error($"Error while loading managed app config: {ex}");
                }
            }
            return deviceClaims;
        }

        /// <summary>
        /// Reads every environment variable starting with ClaimPrefix and turns the rest of its
        /// name into a camelCase claim name whose value is the variable's value.
        /// </summary>
        public static IDictionary<string, string> GetEnvironmentVariableClaims()
        {
            var ti = CultureInfo.InvariantCulture.TextInfo;
            var customClaims = new Dictionary<string, string>();
            var environmentVariables = Environment.GetEnvironmentVariables();
            foreach (var key in environmentVariables.Keys)
            {
                if (((string)key).StartsWith(ClaimPrefix))
                {
                    // Worked example: EVSATIX_CLAIM_DEVICE_OWNER gives "DEVICE_OWNER", then
                    // "device owner", then "Device Owner", then "DeviceOwner", and finally
                    // "deviceOwner".
                    var claimName = ((string)key)[ClaimPrefix.Length..];
                    claimName = claimName.ToLowerInvariant().Replace("_", " ");
                    claimName = ti.ToTitleCase(claimName);
                    claimName = claimName.Replace(" ", "");
                    claimName = $"{claimName[0].ToString().ToLowerInvariant()}{claimName[1..]}";
                    // Indexer assignment: when two variables map to the same claim name, the one
                    // enumerated last wins.
                    customClaims[claimName] = Environment.GetEnvironmentVariable((string)key);
                }
            }
            return customClaims;
        }

        /// <summary>
        /// Applies a provisioned managed app config: it clears ControllerUrl, reads profile links
        /// from ag_url and stores the config text. Any exception is logged and not rethrown.
        /// </summary>
        public static void ProcessManagedAppConfig(this ISettingsManager settingsManager, string provisionedConfig, bool enforced)
        {
            try
            {
                // ControllerUrl is cleared on every call, including when the config is empty or
                // unchanged.
                settingsManager.ControllerUrl = null;
                if (string.IsNullOrEmpty(provisionedConfig))
                {
                    Log.Info("No managed app config found.");
                    return;
                }
                Log.Info("Found managed app config.");
                Log.Debug(provisionedConfig);

                // Ignoring an unchanged config if enforced=false
                if (!enforced && provisionedConfig == settingsManager.ManagedAppConfig)
                {
                    return;
                }

                // Malformed JSON throws here and is caught and logged below, so the stored config
                // stays as it was.
                var deserializedConfig = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
                Log.Info("App config keys: " + string.Join(", ", deserializedConfig.Keys));
                deserializedConfig.TryGetValue(ManagedAppConfigControllerUrl, out var controllerUrl);
                if (!string.IsNullOrEmpty(controllerUrl))
                {
                    // Split keeps empty segments, e.g. "a;;b" yields three profile links with an
                    // empty middle one.
                    settingsManager.DefaultProfiles = controllerUrl.Split(";").ToList();
                    Log.Info("Found managed profile links: " + string.Join(", ", settingsManager.DefaultProfiles.Select(LogPackageHandler.TruncateProfileLink)));
                }
                // The config is written only when it changed. With enforced true and an unchanged
                // config, the profile links are applied again but the config is not rewritten.
                if (settingsManager.ManagedAppConfig != provisionedConfig)
                {
                    settingsManager.ManagedAppConfig = provisionedConfig;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Invalid managed app config: {ex}");
            }
        }
    }
}
