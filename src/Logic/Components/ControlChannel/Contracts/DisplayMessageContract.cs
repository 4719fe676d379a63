/*
 * A message tied to an action identifier, read from the JSON fields actionIdentifier and message.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class DisplayMessageContract
{
    [JsonPropertyName("actionIdentifier")] public string ActionIdentifier { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; }
}
