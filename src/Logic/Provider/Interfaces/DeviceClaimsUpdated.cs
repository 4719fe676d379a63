/*
 * A callback signature that hands subscribers the new device claims token.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void DeviceClaimsUpdated(DeviceClaimsToken deviceClaimsToken);
}
