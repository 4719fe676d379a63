namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The client apps a Gateway offers, by app id.
/// </summary>
public class AppsContract
{
    public Dictionary<string, AppContract> Apps { get; set; } = [];
}
