/*
 * Holds the certificate login state: the available certificates, the chosen one, and the PIN with
 * its caching and UI flags. Selecting a certificate flags the PIN for cleaning only when the
 * selection really changes. A service response submits the action as it is.
 */
using System.Collections.Generic;
using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CertificateLoginAction : AuthenticationLoginAction
{
    public List<SecureCertificate> Certificates { get; set; }
    public SecureCertificate SelectedCertificate { get; set; }
    public bool UsePinCaching { get; set; }
    public SecureString Pin { get; set; }
    public bool ShowPinUi { get; set; }
    public bool CancelPinUi { get; set; }
    public bool CleanPin { get; set; }
    // Tell the UI to refresh as there are new certificates available or the certificate list was requested.
    public bool Refresh { get; set; }

    /// <summary>
    /// Looks up the certificate whose Id equals the thumbprint. The result is null if Certificates
    /// is null or nothing matches. For example, with A selected, passing B's thumbprint sets
    /// CleanPin. Passing A again leaves CleanPin as it was, and a change to or from null also
    /// counts as a change.
    /// </summary>
    public void SetCertificateThumbprint(string certificateThumbprint)
    {
        var initialCertificateId = SelectedCertificate?.Id;
        SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
        if (initialCertificateId != SelectedCertificate?.Id)
        {
            CleanPin = true;
        }
    }

    /// <summary>
    /// Drops any entered PIN and flags the PIN UI as cancelled.
    /// </summary>
    public void SetCancelPin()
    {
        Pin = null;
        CancelPinUi = true;
    }

    // Service

    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        // Submits directly, without reading anything from the configurator manager.
        Submit();
    }
}
