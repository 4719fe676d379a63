/*
 * A disposable channel to one Gateway with its connection state. Login, token update and
 * unreachable-site requests each return a handler whose answer comes later.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public interface IControlChannelClient : IDisposable
{
    Connection Connection { get; }
    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);
    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);
    IControlChannelRequestHandler SendUnreachableSites(IEnumerable<string> siteNames);
}
