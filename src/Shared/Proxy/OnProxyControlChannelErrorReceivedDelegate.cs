/*
 * Signature of handlers told that a site's control channel reported an error.
 */
namespace Shared.Proxy;

public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
