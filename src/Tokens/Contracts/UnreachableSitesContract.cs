/*
 * A Gateway request that names sites, with the API version, under fixed JSON names.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

public class UnreachableSitesContract : IGatewayContract
{
    [JsonPropertyName("sites")] public IEnumerable<string> Sites { get; set; }
    [JsonPropertyName("version")] public int Version { get; set; }
}
