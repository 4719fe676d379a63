using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The client apps the Gateways offer, by app id.
/// </summary>
public class AppShortcutStore : Dictionary<string, AppContract>
{
}
