/*
 * Builds a Controller fetcher on a REST fetcher that is set up with the Controller URL, API
 * version, CA certificate, source IP override and connection timeout.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Communication.Rpc.Fetcher;

namespace Shared.Client.Logic.Components.Controller.Factory;

public class ControllerFetcherFactory
{
    public IControllerFetcher CreateControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string? overrideSrcIp,
        string? caCertificate, int connectionTimeout)
    {
        return new ControllerFetcher(new RestFetcher(controllerUrl.Url, apiVersion, caCertificate, overrideSrcIp, connectionTimeout));
    }
}
