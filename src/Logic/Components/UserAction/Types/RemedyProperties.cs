namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Which claim a remedy earns (ClaimSuffix), at which provider, and the name shown for it.
/// </summary>
public class RemedyProperties(string claimSuffix, Guid providerId, string displayName)
{
    /// <summary>
    /// A provider id that is not a Guid gives Guid.Empty.
    /// </summary>
    public RemedyProperties(string claimSuffix, string providerId, string displayName)
        : this(claimSuffix, Guid.TryParse(providerId, out var id) ? id : Guid.Empty, displayName)
    {
    }

    public string ClaimSuffix { get; } = claimSuffix;
    public Guid ProviderId { get; } = providerId;
    public string DisplayName { get; } = displayName;

    public override string ToString() => $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, DisplayName: {DisplayName}";
}
