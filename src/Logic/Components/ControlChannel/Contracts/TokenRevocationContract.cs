/*
 * JSON notice that a token was revoked: its id, the reason, and timeLeft as an int.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class TokenRevocationContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("reason")] public string Reason { get; set; }
    [JsonPropertyName("timeLeft")] public int TimeLeft { get; set; }
}
