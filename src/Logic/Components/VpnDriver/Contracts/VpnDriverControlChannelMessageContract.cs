namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// <summary>
/// A control channel message for the Gateway of a site.
/// </summary>
public class VpnDriverControlChannelMessageContract(string siteId, object message)
{
    public string SiteId { get; } = siteId;
    public object Message { get; } = message;
}
