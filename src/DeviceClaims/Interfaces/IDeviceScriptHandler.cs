/*
 * Contract the claims handler uses to find which device scripts must be fetched, store downloaded
 * ones and run a script once its source task completes. CleanUp has an empty default, so
 * implementations may leave it out.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceScriptHandler
    {
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist);

        public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask);

        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout, CancellationToken token);

        public void CleanUp() { }
    }
}
