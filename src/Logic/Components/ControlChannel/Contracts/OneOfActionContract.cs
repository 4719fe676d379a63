/*
 * One choice in a OneOfContract's Actions list. Its JSON fields give the type, the action
 * identifier, a message, and the claim suffix and provider id it concerns.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class OneOfActionContract
{
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("actionIdentifier")] public string ActionIdentifier { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; }
    [JsonPropertyName("claimSuffix")] public string ClaimSuffix { get; set; }
    [JsonPropertyName("providerId")] public string ProviderId { get; set; }
}
