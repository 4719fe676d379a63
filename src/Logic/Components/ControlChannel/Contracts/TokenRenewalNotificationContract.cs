/*
 * JSON notice of a token renewal: the token id, and timeLeft as an int.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class TokenRenewalNotificationContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("timeLeft")] public int TimeLeft { get; set; }
}
