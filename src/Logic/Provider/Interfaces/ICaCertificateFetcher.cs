/*
 * Fetches CA certificates as strings: the current one for a Controller URL, and the next one.
 */
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ICaCertificateFetcher
    {
        string GetCaCertificate(ControllerUrl controllerUrl);
        string GetNextCaCertificate();
    }
}
