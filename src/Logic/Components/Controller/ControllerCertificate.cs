/*
 * Builds the name a Controller certificate is stored under: the distinguished name, an at-sign,
 * then the Controller URL host.
 */
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerCertificate
{
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
    {
        return $"{distinguishedName}@{controllerUrl.Url.Host}";
    }
}
