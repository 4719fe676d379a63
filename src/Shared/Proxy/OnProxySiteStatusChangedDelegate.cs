/*
 * Signature of handlers told of changed site status, with ip4 and ip6 strings.
 */
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Proxy;

public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);
