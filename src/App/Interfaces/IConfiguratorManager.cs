/*
 * Reads, stores and removes the controller URL, credentials, the CA certificate and authentication
 * certificates. The last two members have default bodies: the setter ignores its value and the
 * certificate list comes back empty. An implementation without local-computer store support can
 * therefore leave them out.
 */
using Shared.Client.Tokens;
using System;
using System.Collections.Generic;

namespace Shared.Client.App.Interfaces;

public interface IConfiguratorManager
{
    void ReloadConfiguration();
    Uri ControllerUrl { get; set; }
    string PreferredAuthenticationCertificateName { get; set; }

    void RemoveControllerUrl();
    void RemoveProfilesControlledByAdminCollectives();
    void RemoveCredentials();
    void RemoveCaCert(string hostname);
    void RemoveAuthenticationCertificateName();

    void StoreCredentials(Credentials credentials);

    string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword);

    Credentials GetCredentials();

    SecureCertificate GetAuthenticationCert();

    bool UseLocalComputerCertificateStore { set {} }

    List<SecureCertificate> GetLocalComputerCertificates() => new();
}
