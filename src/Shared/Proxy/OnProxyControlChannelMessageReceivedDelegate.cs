/*
 * Signature of handlers that receive a JSON control-channel message from a site.
 */
using System.Text.Json.Nodes;

namespace Shared.Proxy;

public delegate void OnProxyControlChannelMessageReceivedDelegate(string site, JsonNode message);
