/*
 * JSON shape of a remedy: its action identifier and message, the claim suffix and provider id it
 * concerns, and its name and display name.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class RemedyContract
{
    [JsonPropertyName("actionIdentifier")] public string ActionIdentifier { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; }
    [JsonPropertyName("claimSuffix")] public string ClaimSuffix { get; set; }
    [JsonPropertyName("providerId")] public string ProviderId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("displayName")] public string DisplayName { get; set; }
}
