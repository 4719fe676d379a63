/*
 * Builds and publishes the device claims token that describes this client. A caller invokes
 * StartDeviceClaimsUpdate with on-demand claim requests, script checksums and a download delegate.
 * Under a lock, the current token is renewed and migrated, on-demand values and device script
 * outputs are added, profile and settings claims are appended, and the result replaces
 * DeviceClaimsToken. Device scripts are checked, downloaded if needed, and run as tasks whose
 * continuations write their output into the new token within one shared timeout. Subscribers to
 * DeviceClaimsUpdated are told when a new token differs from the old one, and each time a reason
 * claim is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.DeviceClaims
{
    public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
    {
        private readonly Setup _setup;
        private readonly ClientType _clientType;
        public DeviceClaimsToken DeviceClaimsToken { get; private set; }
        public event Action DeviceClaimsNeedUpdate;
        public event DeviceClaimsUpdated DeviceClaimsUpdated;

        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly IOnDemandClaimProvider _onDemandClaimProvider;
        private readonly IDeviceScriptHandler _deviceScriptHandler;
        private readonly ISettingsManager _settingsManager;
        private readonly object _deviceClaimLock;
        /// <summary>
        /// Limits stack trace logging to the first failed update of this instance; later failures
        /// log only the exception message.
        /// </summary>
        private bool _stacktracePrinted = false;

        /// <summary>
        /// Takes the system information, on-demand claim, device script and settings services from
        /// appConfig. The token starts empty, so the first update compares against an empty token.
        /// </summary>
        public DeviceClaimsHandler(Setup setup, AppConfiguration appConfig, ClientType clientType)
        {
            _setup = setup;
            _clientType = clientType;
            DeviceClaimsToken = new DeviceClaimsToken();
            _systemInformationProvider = appConfig.SystemInformationProvider;
            _onDemandClaimProvider = appConfig.DemandClaimProvider;
            _deviceScriptHandler = appConfig.DeviceScriptHandler;
            _settingsManager = appConfig.SettingsManager;
            _deviceClaimLock = new object();
        }

        public void CleanUp()
        {
            // Replaces the token with an empty one without raising DeviceClaimsUpdated, so the
            // next update's change check starts from an empty token.
            DeviceClaimsToken = new DeviceClaimsToken();
        }

        public void AddReasonClaim(string claimSuffix, string value)
        {
            // Writes to the current token outside _deviceClaimLock and notifies subscribers every
            // time, whether or not the value changed.
            DeviceClaimsToken.AddReasonClaim(claimSuffix, value);
            NotifyOnDeviceClaimsUpdated(DeviceClaimsToken);
        }

        /// <summary>
        /// Starts to update all device claims.
        /// </summary>
        public virtual void StartDeviceClaimsUpdate(
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // Any exception from the update, such as a repeated script name, is logged here and
            // not rethrown; a failure before the swap leaves DeviceClaimsToken at its previous
            // value.
            try
            {
                UpdateDeviceClaims(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
            }
            catch (Exception e)
            {
                Log.Error($"Device claim update failed '{e.Message}'");
                if (!_stacktracePrinted)
                {
                    Log.Error(e.StackTrace);
                    _stacktracePrinted = true;
                }
            }
            finally
            {
                // Runs after both success and failure, so the script handler is cleaned up once
                // per update attempt.
                _deviceScriptHandler.CleanUp();
            }
        }

        protected void UpdateDeviceClaims(
            DeviceClaimsToken oldDeviceClaimsToken,
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            bool hasDeviceClaimsChanged;
            DeviceClaimsToken newDeviceClaimsToken;

            lock (_deviceClaimLock)
            {
                // A null old token is treated as empty, so the change check below still has
                // something to compare against.
                oldDeviceClaimsToken ??= new DeviceClaimsToken();

                // The renewed token, not the old one, is the base that on-demand and script claims
                // are added to; after this point the old token is used only for the comparison.
                var migratedDeviceClaimsToken = DeviceClaimCollector.RenewAndMigrateClaims(_systemInformationProvider, oldDeviceClaimsToken, _clientType);
                newDeviceClaimsToken = RetrieveNewDeviceClaimsToken(migratedDeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);

                AddSpaKeyAndProfileClaims(newDeviceClaimsToken);

                newDeviceClaimsToken.AddClaim("PPModeEnabled", _settingsManager.ProtectionProfileMode);
                newDeviceClaimsToken.AddClaim("deviceScriptsDisabled", _settingsManager.AreScriptsDisabled);

                // The property is swapped only after the script wait and after the profile and
                // settings claims have been added.
                DeviceClaimsToken = newDeviceClaimsToken;
                hasDeviceClaimsChanged = !oldDeviceClaimsToken.Equals(newDeviceClaimsToken);
            }

            // The event is raised after the lock is released, so subscribers run without holding
            // _deviceClaimLock.
            if (hasDeviceClaimsChanged)
            {
                NotifyOnDeviceClaimsUpdated(newDeviceClaimsToken);
            }
        }

        private void AddSpaKeyAndProfileClaims(DeviceClaimsToken token)
        {
            // _setup may be null; in that case only profileHostnames is added, as an empty list.
            var selectedProfile = _setup?.SelectedProfile;
            if (selectedProfile != null)
            {
                // A profile without its own SPA reports the built-in SPA configuration's name.
                string spaKey = selectedProfile.ControllerUrl.Spa != null ? selectedProfile.ControllerUrl.Spa.Name : SpaConfig.BuiltIn().Name;
                token.AddClaim("spaKey", spaKey);
                token.AddClaim("profileName", selectedProfile.Name);
            }

            // Always added: one host per configured profile, in profile order, or an empty list
            // when there is no setup or no profile list.
            token.AddClaim("profileHostnames", new ComparableList((_setup?.Profiles ?? new List<Profile>()).Select(profile => profile.ControllerUrl.Url.Host).ToList()));
        }

        private DeviceClaimsToken RetrieveNewDeviceClaimsToken(
            DeviceClaimsToken deviceClaimsToken,
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // Script tasks are prepared only when scripts may run and checksums were supplied.
            // Otherwise the map stays empty, and each runScript claim below is either skipped or
            // reported as failed.
            var canRunDeviceScripts = CanRunDeviceScripts();
            var scriptTasks = new Dictionary<string, Task<string>>();
            if (canRunDeviceScripts && deviceScriptChecksums is { Count: > 0 })
            {
                scriptTasks = PrepareDeviceScripts(deviceScriptChecksums, downloadFunction);
            }

            var scriptsAndClaimsTasks = new List<Task>();

            Log.Info($"Processing on-demand claims.");

            // The same value is passed to each script run and also bounds the overall wait. For
            // example, with 5000 ms and three scripts the method waits about 5000 ms in total, not
            // 15000.
            int runScriptTimeout = _settingsManager.TimeoutSettings.RunScriptTimeout;
            // One token source is shared by all script runs and claim continuations of this
            // update.
            var cancellationTokenSource = new CancellationTokenSource();
            
            // A null list is treated as empty, so no on-demand claims are added.
            foreach (var onDemandClaim in onDemandClaims ?? new List<OnDemandClaimContract>())
            {
                if (onDemandClaim.Command == "runScript")
                {
                    string scriptName = onDemandClaim.Parameters["name"];

                    if (!canRunDeviceScripts)
                    {
                        Log.Info($"Skipping device script '{scriptName}' because Client is running in elevated mode or has device scripts disabled.");
                        continue;
                    }

                    // A name missing from scriptTasks means the script was neither already present
                    // nor scheduled for download.
                    if (!scriptTasks.ContainsKey(scriptName))
                    {
                        Log.Warn($"Failed to execute script '{scriptName}'.");
                        continue;
                    }

                    IEnumerable<Task> scriptTaskList = RunDeviceScript(
                        deviceClaimsToken,
                        runScriptTimeout,
                        onDemandClaim,
                        scriptTasks,
                        scriptName,
                        cancellationTokenSource.Token);
                    scriptsAndClaimsTasks.AddRange(scriptTaskList);
                }
                else
                {
                    // Every non-script command is resolved synchronously through the on-demand
                    // provider; a null value leaves the claim out instead of adding it.
                    var value = DeviceClaimCollector.GetOnDemandClaimValue(_onDemandClaimProvider, onDemandClaim);
                    if (value != null)
                    {
                        deviceClaimsToken.AddClaim(onDemandClaim.ClaimName, value);
                    }
                }
            }

            // Script claims and their continuations share one timeout window; scripts still
            // running afterwards simply miss this token. A failed or canceled script is logged by
            // its continuation, so the wait does not throw for it.
            if (scriptsAndClaimsTasks.Count > 0
                && !Task.WhenAll(scriptsAndClaimsTasks).ContinueWith(_ => { }, TaskScheduler.Default).Wait(runScriptTimeout))
            {
                Log.Warn($"Not all on-demand device scripts are complete after {runScriptTimeout} milliseconds.");
            }

            // The token is cancelled once the wait ends, whether it timed out or not. This signals
            // scripts that are still running and cancels continuations that have not started, so
            // those do not add claims to the returned token.
            cancellationTokenSource.Cancel();
            return deviceClaimsToken;
        }

        protected virtual bool CanRunDeviceScripts()
        {
            // We don't retrieve device script claims when:
            // 1. The elevated mode is enabled
            // 2. Device scripts are disabled in options
            var scriptsDisabled = _setup?.AreScriptsDisabled ?? false;
            // Service client types never run scripts, whatever the elevation or setting. With no
            // setup, scripts count as enabled and only elevation decides.
            return !DeviceClaimCollector.IsServiceType(_clientType) && !(_systemInformationProvider.IsElevated() || scriptsDisabled);
        }

        private IEnumerable<Task> RunDeviceScript(
            DeviceClaimsToken deviceClaimsToken,
            int runScriptTimeout,
            OnDemandClaimContract onDemandClaim,
            Dictionary<string, Task<string>> scriptTasks,
            string scriptName,
            CancellationToken cancellationToken)
        {
            var scriptTasksToWait = new List<Task>();
            // args is optional; without an 'args' parameter it stays null and is passed on as
            // null.
            onDemandClaim.Parameters.TryGetValue("args", out var args);
            Task<string> runTask = _deviceScriptHandler.RunDeviceScriptAsync(scriptTasks[scriptName], args, runScriptTimeout, cancellationToken);

            // The continuation writes the output into the token being built. Because it is
            // scheduled with the shared token, cancelling before the script finishes keeps it from
            // running.
            Task continueTask = runTask.ContinueWith(
                task =>
                {
                    try
                    {
                        // Result throws AggregateException when the run faulted or was cancelled,
                        // for example after a faulted download left its source task cancelled.
                        // That case is logged and no claim is added; empty output also adds
                        // nothing.
                        var output = task.Result;
                        if (!string.IsNullOrEmpty(output))
                        {
                            deviceClaimsToken.AddClaim(onDemandClaim.ClaimName, output);
                        }
                    }
                    catch (AggregateException ae)
                    {
                        Log.Warn($"Run script '{scriptName}' has failed. Reason: {ae.InnerException?.Message}");
                    }
                }, cancellationToken, TaskContinuationOptions.None, TaskScheduler.Default);

            // Both tasks go into the wait list, so the wait covers writing the claim as well as
            // running the script.
            scriptTasksToWait.Add(runTask);
            scriptTasksToWait.Add(continueTask);

            return scriptTasksToWait;
        }

        private Task CreateDownloadScriptsTaskAsync(Dictionary<string, string> scriptsToDownload, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // Runs the download delegate on the thread pool with only the script names;
            // SaveScriptsAsync receives the still-running task, and the task it returns is what
            // download-dependent scripts wait for.
            Task<List<DeviceScriptFileContract>> downloadTask = Task.Run(() => downloadFunction(scriptsToDownload.Keys));
            return _deviceScriptHandler.SaveScriptsAsync(downloadTask);
        }

        private Dictionary<string, Task<string>> PrepareDeviceScripts(List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            Task downloadTask = null;

            // CheckScripts splits the checksums into scripts that must be downloaded and scripts
            // already present, both keyed by name.
            var scriptsToDownload = _deviceScriptHandler.CheckScripts(deviceScriptChecksums, out var scriptsAlreadyExist);
            // Without a download delegate nothing is fetched, so scripts that need a download get
            // no task and are later reported as failed.
            if (downloadFunction != null && scriptsToDownload.Count > 0)
            {
                Log.Info($"Downloading device scripts: {scriptsToDownload.Keys.ToArrayString()}");
                downloadTask = CreateDownloadScriptsTaskAsync(scriptsToDownload, downloadFunction);
            }

            var scriptTasks = new Dictionary<string, Task<string>>();

            foreach (var deviceScript in deviceScriptChecksums)
            {
                // Names must be unique in deviceScriptChecksums, because a repeated name makes Add
                // throw and aborts the update. If the save task faults, NotOnFaulted cancels the
                // continuation, so that script's task ends cancelled instead of returning a value.
                if (scriptsToDownload.ContainsKey(deviceScript.Name) && downloadTask != null)
                {
                    // Run script when the download is done successfully.
                    scriptTasks.Add(deviceScript.Name, downloadTask.ContinueWith(task => scriptsToDownload[deviceScript.Name], default, TaskContinuationOptions.NotOnFaulted, TaskScheduler.Default));
                }
                else if (scriptsAlreadyExist != null && scriptsAlreadyExist.ContainsKey(deviceScript.Name))
                {
                    // Already present scripts get a completed task, so they can run without
                    // waiting for any download.
                    scriptTasks.Add(deviceScript.Name, Task.FromResult(scriptsAlreadyExist[deviceScript.Name]));
                }
            }
            return scriptTasks;
        }

        private void NotifyOnDeviceClaimsUpdated(DeviceClaimsToken deviceClaimsToken)
        {
            // Handlers run synchronously on the thread performing the update.
            DeviceClaimsUpdated?.Invoke(deviceClaimsToken);
        }

        protected void NotifyOnDeviceClaimsNeedUpdate()
        {
            // Protected so derived handlers can ask subscribers for a new update; nothing in this
            // class raises it.
            DeviceClaimsNeedUpdate?.Invoke();
        }
    }
}
