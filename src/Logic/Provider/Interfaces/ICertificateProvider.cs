/*
 * The certificate state of a session. The CA certificate can be assigned directly or retrieved
 * through an ICaCertificateFetcher and secure storage. The VPN certificate can only be read here
 * and is obtained through RetrieveVpnCertificate, which returns a bool. CertificationForceUpdate
 * records which certificate must be fetched again. Cleaning login tokens and removing the client
 * certificate for a Controller URL are part of the same contract.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// The Controller's CA certificate and the client's VPN certificate of a session.
    /// </summary>
    public interface ICertificateProvider
    {
        string CaCertificate { get; set; }
        string VpnCertificate { get; }
        CertificationForceUpdate CertificationForceUpdate { get; set; }
        string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);
        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);
        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);
        SpaConfig GetSpa(EntitlementToken entitlementToken);
        void CleanLoginTokens();
        void RemoveClientCertificate(ControllerUrl controllerUrl);
    }
}
