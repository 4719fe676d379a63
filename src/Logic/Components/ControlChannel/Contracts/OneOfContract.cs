/*
 * A group of alternative actions named by groupId and displayName. Actions starts as an empty list
 * when the contract is constructed.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class OneOfContract
{
    [JsonPropertyName("groupId")] public string GroupId { get; set; }
    [JsonPropertyName("displayName")] public string DisplayName { get; set; }
    [JsonPropertyName("actions")] public List<OneOfActionContract> Actions { get; set; } = [];
}
