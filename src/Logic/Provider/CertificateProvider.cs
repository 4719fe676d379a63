/*
 * Holds the CA and VPN client certificates for one controller session and raises an update event
 * whenever either property is assigned. CA certificates are read from secure storage by controller
 * host. If none is stored, they come from a fetcher, unless storage is mandatory. A pending next
 * CA certificate is fetched and stored separately. The VPN certificate is reused from storage
 * unless a forced update is flagged; otherwise a new key pair is generated, its public key is
 * signed through the fetcher, and the combined certificate is written back to storage. The token
 * provider supplies the distinguished name used in logs and in the storage name for removal.
 */
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Extensions;
using Shared.Http.Exceptions;
using Shared.Debug;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        private readonly ISecureStorage secureStorage;
        private readonly ITokenProvider tokenProvider;
        private readonly ISslProvider sslProvider;
        /// <summary>
        /// Raised on every assignment to VpnCertificate, including the null set by CleanLoginTokens
        /// and assignments that do not change the value.
        /// </summary>
        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;
        private string _caCertificate;
        private string _vpnCertificate;

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            this.secureStorage = secureStorage;
            this.tokenProvider = tokenProvider;
            this.sslProvider = sslProvider;
        }

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider) : this(secureStorage, tokenProvider, new SslProvider())
        {
        }

        public string CaCertificate
        {
            get => _caCertificate;
            // Fires OnCaCertificateUpdated on every assignment, even when the value is unchanged.
            // RetrieveCaCertificate assigns it on both the storage path and the controller path.
            set
            {
                _caCertificate = value;
                OnCaCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Read by RetrieveVpnCertificate: the VpnCert value forces a new certificate even when
        /// storage already has one, and a successful signing resets it to NoUpdate.
        /// </summary>
        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        public string VpnCertificate
        {
            get => _vpnCertificate;
            // Only CleanLoginTokens and RetrieveVpnCertificate assign this, and each assignment
            // notifies subscribers.
            private set
            {
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Retrieve CA Certificate from secure storage or controller.
        /// </summary>
        /// <param name="controllerUrl"></param>
        /// <param name="fetcher"></param>
        /// <param name="storage"></param>
        /// <param name="throwIfNotStoredInSystem"></param>
        /// <returns></returns>
        public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem)
        {
            // The lookup is keyed by Url.Host, which excludes port and path, so URLs that differ
            // only in those parts use the same key.
            string caCertificate = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);
            if (!string.IsNullOrEmpty(caCertificate))
            {
                Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
                CaCertificate = caCertificate;
                // Returns null when the certificate came from storage, so a non-null result means
                // it was freshly fetched from the controller.
                return null;
            }
            if (throwIfNotStoredInSystem)
            {
                // For consistent errors we pretend the failure was in the remote - for example the certificate is missing 
                // Regular, this could be throw because the timeout or controller failures 
                Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
                throw new CertificateInvalidException(false);
            }
            Log.Info("No CA certificate found in storage. Retrieving from controller.");
            // The fetched value is assigned before it is returned, so subscribers are notified
            // even if the caller ignores the result.
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
            return CaCertificate;
        }

        /// <summary>
        /// Retrieves next CA Certificate from controller and store it in system.
        /// </summary>
        /// <param name="controllerUrl"></param>
        /// <param name="fetcher"></param>
        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
        {
            try
            {
                Log.Info("Checking next CA certificate.");
                // Only HttpNotFoundException is treated as "no next certificate"; any other
                // exception from the fetcher or from storage reaches the caller.
                var nextCaCertificate = fetcher.GetNextCaCertificate();
                Log.Info("Received a next CA certificate. Storing it.");
                // Writes through the injected secureStorage, keyed by controller host like the
                // current CA certificate.
                secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
            }
            catch (HttpNotFoundException)
            {
                Log.Info("No next CA certificate in the system.");
            }
        }

        public void CleanLoginTokens()
        {
            // Assigning null raises OnVpnCertificateUpdated; the stored client certificate stays
            // in place, and RemoveClientCertificate deletes it.
            VpnCertificate = null;
        }

        /// <summary>
        /// Returns an empty SpaConfig when the site has no SPA key. Otherwise the name falls back
        /// to the site id, so a null key name with id "a1" gives Name "a1".
        /// </summary>
        public SpaConfig GetSpa(Tokens.EntitlementToken entitlementToken)
        {
            var spaConfig = new SpaConfig();
            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
                spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
            }
            return spaConfig;
        }

        /// <summary>
        /// Retrieve VPN Certificate for Client session.
        /// Either from secure storage or from controller.
        /// </summary>
        /// <param name="fetcher"></param>
        /// <param name="storage"></param>
        /// <param name="storageName"></param>
        /// <returns></returns>
        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage,
            string storageName)
        {
            // Needs ClaimsToken to be set; here the distinguished name only feeds log messages.
            var distinguishedName = tokenProvider.ClaimsToken.Info.DistinguishedName;
            var certificate = storage.FetchClientCertificate(storageName);
            // A stored certificate is reused unless CertificationForceUpdate is VpnCert; an empty
            // string counts as missing.
            if (!string.IsNullOrEmpty(certificate) &&
                CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                VpnCertificate = certificate;
                Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
                return true;
            }

            // The message depends on the in-memory VpnCertificate, not on the value just read from
            // storage.
            Log.Info(VpnCertificate == null
                ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
                : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");
            var keyPair = sslProvider.GenerateKeyPair();

            Log.Info(
                "A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");
            if (!SignVpnCertificate(keyPair.PublicKey, out var vpnCertificate, fetcher))
            {
                Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
                // On failure the property is reset to whatever storage returned, possibly null or
                // empty. False is returned, and neither storage nor the force-update flag is
                // changed.
                VpnCertificate = certificate;
                return false;
            }

            Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
            Log.Debug(vpnCertificate);
            // The flag is cleared only after a successful signing, so a failed forced update is
            // forced again on the next call.
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            Log.Info($"VPN certificate retrieved for {distinguishedName}.");

            // Combines the local key pair with the signed certificate. The result is written to
            // the injected secureStorage, while the lookup above used the storage argument.
            VpnCertificate = sslProvider.CreateCertificate(keyPair, vpnCertificate);
            secureStorage.StoreClientCertificate(storageName, VpnCertificate);
            return true;
        }

        /// <summary>
        /// Send sign request to Controller.
        /// </summary>
        /// <param name="rsaPublicKey"></param>
        /// <param name="vpnCertificate"></param>
        /// <param name="fetcher"></param>
        /// <returns></returns>
        private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate,
            IVpnCertificateFetcher fetcher)
        {
            vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
            // A null reply is the only failure reported here; exceptions from the fetcher pass
            // through.
            return vpnCertificate != null;
        }

        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            // Without a claims token no storage name can be built, so nothing is removed.
            if (tokenProvider.ClaimsToken == null)
            {
                return;
            }
            var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl,
                tokenProvider.ClaimsToken.Info.DistinguishedName);
            secureStorage.RemoveClientCertificate(storageName);
        }
    }
}
