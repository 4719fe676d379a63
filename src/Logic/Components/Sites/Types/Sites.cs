namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The status of each site, by site name.
/// </summary>
public class Sites
{
    public Dictionary<string, SiteStatus> Statuses { get; } = [];
}
