/*
 * Exposes the current device claims token and an event that carries each new one.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface IDeviceClaimsTokenConsumer
    {
        DeviceClaimsToken DeviceClaimsToken { get; }
        event DeviceClaimsUpdated DeviceClaimsUpdated;
    }
}
