/*
 * Declares the device claims contract: the current token, added reason claims, an update started
 * from on-demand claims and script checksums with a function mapping strings to script files, and
 * CleanUp.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceClaimsHandler
    {
        DeviceClaimsToken DeviceClaimsToken { get; }

        void AddReasonClaim(string claimSuffix, string value);

        void StartDeviceClaimsUpdate(
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);

        void CleanUp();
    }
}
