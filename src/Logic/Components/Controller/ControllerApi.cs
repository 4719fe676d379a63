/*
 * Wraps a ControllerCoreApi client and adds the client-side state handling around each controller
 * request: on-boarding cookies in secure storage, claims and entitlement tokens held by the token
 * provider, device claims updates and CA certificate rollover. A successful authentication,
 * through UpdateClaimsToken or ValidateOnBoardingOtp, goes through HandlePostAuthentication. That
 * step stores the cookie and authentication data, starts a device claims update, and caches the
 * claims and script checksums that StartScheduledDeviceClaimUpdate later reuses. When a request
 * fails with a CertificateInvalidException flagged InvalidCa, several methods call
 * MigrateNextCaCertificate, which switches to the next stored CA and migrates storage, then retry
 * the request once. Network and HTTP failures are turned into ErrorMessageException or
 * ErrorMessage values that carry display texts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using static Shared.Client.Logic.Components.Controller.ControllerOnBoarding;
using static Shared.Client.Logic.Components.Controller.ControllerOtp;
using AuthenticationErrorContract = Shared.Client.Logic.Components.Controller.Contracts.Error.
    AuthenticationErrorContract;
using RestErrorContract = Shared.Client.Logic.Components.Controller.Contracts.Error.RestErrorContract;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// RetrieveVpnCertificate passes this instance into the certificate provider, which can then
    /// reach SignVpnCertificate, GetCaCertificate and GetNextCaCertificate through the implemented
    /// interfaces.
    /// </summary>
    public class ControllerApi : IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _setup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        private readonly ControllerCoreApi _coreApi;
        /// <summary>
        /// Set only by RunDeviceClaimsUpdate, so it stays null until a first authentication has
        /// been handled; a scheduled update before that passes null lists to the device claims
        /// handler.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        /// <summary>
        /// Cached together with _onDemandClaims so that scheduled updates rerun with the inputs of
        /// the last authentication.
        /// </summary>
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        public ControllerApi(
            ISecureStorage secureStorage,
            ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler,
            OverrideSrcIpProvider overrideSrcIpProvider,
            int connectionTimeout)
        {
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _setup = setup;
            _deviceClaimsHandler = deviceClaimsHandler;
            // This instance creates and owns the core client; the source IP provider and the
            // connection timeout are passed only to it and are not kept here.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        public bool IsInitialized => _coreApi.IsInitialized;

        public event Action<ProfileSettingsContract> OnForceProfileSettings;

        public void CleanUp()
        {
            // Releases both the core client and the device claims handler; the cached claims lists
            // and tokens held elsewhere are not cleared here.
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            // Uses the CA certificate given by the caller, whereas Reinitialize takes the
            // certificate provider's current CA and also an API version.
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// Caches both lists before starting the handler, so StartScheduledDeviceClaimUpdate can
        /// later repeat the same update without new authentication data.
        /// </summary>
        private void RunDeviceClaimsUpdate(
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;

            _deviceClaimsHandler.StartDeviceClaimsUpdate(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        public void StartScheduledDeviceClaimUpdate()
        {
            Log.Debug("Starting a scheduled device claim update");

            // The lambda reads _tokenProvider.ClaimsToken only when the handler calls it, so
            // downloads use the claims token current at that moment rather than the token from the
            // original authentication.
            _deviceClaimsHandler.StartDeviceClaimsUpdate(_onDemandClaims, _deviceScriptChecksums, scriptsToDownload =>
                _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload));
        }

        /// <summary>
        /// Fetches a claims token for an identity provider, sending the stored on-boarding cookie
        /// when there is one, and then hands the response to HandlePostAuthentication.
        /// </summary>
        public PostAuthenticationResponse UpdateClaimsToken(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");
            var cacert = _certificateProvider.CaCertificate;
            // The key depends on the current CA, the provider and the device; it can be null, in
            // which case no cookie is looked up and HandlePostAuthentication derives a key from
            // the returned username instead.
            var onBoardingKey = DistinguishedOnBoardingCookieKey(cacert, provider, _systemInformationProvider.DeviceInfo);
            string onBoardingCookie = null;
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    // An empty stored value is normalized to null, so the core client receives
                    // null both when no cookie was stored and when an empty one was.
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationData = _coreApi.GetClaimsToken(provider, _systemInformationProvider.DeviceInfo,
                _tokenProvider.ClaimsToken, onBoardingCookie);
            var preAuthResult = HandlePostAuthentication(authenticationData, onBoardingKey);
            // The provider's token is discarded only after the response has been handled; if
            // GetClaimsToken or HandlePostAuthentication throws, this line is not reached.
            provider.DiscardToken();
            return preAuthResult;
        }

        /// <summary>
        /// Requests entitlement tokens with the current claims token and device claims token, logs
        /// what came back and stores the data in the token provider only when at least one token
        /// arrived.
        /// </summary>
        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");
            var authorizationData =
                _coreApi.Authorize(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken);

            // With zero tokens the previous AuthorizationData in the token provider is left in
            // place.
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
                // The sorted set removes duplicates across sites and orders the names for the log,
                // e.g. site A with {p2, p1} and site B with {p1, p3} logs "p1, p2, p3".
                var policies = new SortedSet<string>();
                foreach (var siteEntitlements in authorizationData.SiteEntitlements)
                {
                    Log.Info(siteEntitlements.ToEntitlementLogString());
                    policies.UnionWith(siteEntitlements.Entitlements.SelectMany(entitlement => entitlement.PolicyNames)
                        .ToHashSet());
                }

                Log.Info("Policies: " + string.Join(", ", policies));

                var ringfenceRules = authorizationData.RingfenceRules;
                if (ringfenceRules != null && ringfenceRules.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                var proxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
                {
                    // An empty string gives "It will  persist." and a false flag gives "It will
                    // not persist.".
                    var persistence = authorizationData.ProxyAutoConfigPersist ? string.Empty : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." +
                             $" It will {persistence} persist."
                    );
                }

                var trustedNetworkCheckDnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(trustedNetworkCheckDnsSuffix))
                {
                    Log.Info(
                        $"Trusted Network Check for DNS Suffix '{trustedNetworkCheckDnsSuffix}' is received."
                    );
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }

                _tokenProvider.AuthorizationData = authorizationData;
            }
            else if (authorizationData.ProfileSettings is { ControlledByAdmin: true, Force: true })
            {
                Log.Info("Received profile configuration with authorization failure, usually triggered by a Stop " +
                         $"Policy: {authorizationData.ProfileSettings}"
                );
                OnForceProfileSettings?.Invoke(authorizationData.ProfileSettings);
            }

            // The claims token is replaced whenever the response carries one, whether or not any
            // entitlement tokens were returned.
            if (authorizationData.ClaimsToken != null)
            {
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        /// <summary>
        /// Returns false without any request when the claims token is null or has no distinguished
        /// name, and marks the claims token expired in that case.
        /// </summary>
        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");

            // The null-conditional operator covers a missing claims token; Info itself is read
            // without a null check.
            var claimsTokenUsername = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(claimsTokenUsername))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate())
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The storage name is built from the controller URL and the user's distinguished name, so
        /// each controller and user pair gets its own stored certificate.
        /// </summary>
        private bool RetrieveVpnCertificate()
        {
            var username = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            var certificateStorageName = ControllerCertificate.CreateCertificateStorageName(
                _coreApi.ControllerUrl, username);
            var success = _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, certificateStorageName);

            return success;
        }

        private PostAuthenticationResponse HandlePostAuthentication(AuthenticationData authenticationData,
            string onBoardingKey)
        {
            // Only used when the caller had no key: the fallback is built from the username in the
            // returned claims token, with the CA certificate that is current at this point.
            onBoardingKey ??= DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate,
                authenticationData.ClaimsToken.Info.Username, _systemInformationProvider.DeviceInfo);

            var preAuthResult = new PostAuthenticationResponse();

            // Save onboarding cookie
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                preAuthResult.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

            // The authentication data is stored upon successful authentication.
            _tokenProvider.AuthenticationData = authenticationData;

            // This download lambda captures the claims token from this authentication response,
            // not the token provider's value, unlike StartScheduledDeviceClaimUpdate.
            RunDeviceClaimsUpdate(authenticationData.OnDemandClaims, authenticationData.DeviceScriptChecksums,
                scriptsToDownload =>
                    _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload));

            return preAuthResult;
        }

        /// <summary>
        /// Retries the refresh once when the controller's certificate failed CA validation and a
        /// next CA could be migrated to; any other certificate error, or a failed migration,
        /// rethrows the original exception, and an error from the retry propagates.
        /// </summary>
        public ClaimsToken RefreshClaimsToken()
        {
            try
            {
                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
            catch (CertificateInvalidException e)
            {
                if (!e.InvalidCa || !MigrateNextCaCertificate())
                {
                    throw;
                }

                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
        }

        /// <summary>
        /// Switches the core client to the next CA certificate stored for the controller host and
        /// moves profiles and on-boarding cookies to it; returns false and clears the forced update
        /// flag when no next CA is stored.
        /// </summary>
        public bool MigrateNextCaCertificate()
        {
            var controllerUrl = _coreApi.ControllerUrl;
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next" +
                     " CA certificate stored in the system.");
            var nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // The core client is reinitialized first so later requests use the new CA; the steps
            // below still read the old CA from the certificate provider.
            _coreApi.Initialize(controllerUrl, nextCaCertificate);

            Log.Info("Next CA certificate is in use. Migrating storage.");

            // Migrate profiles
            MigrateProfilesCaFingerprints(nextCaCertificate);

            // Migrate on-boarding cookie in use
            var oldOnBoardingPrefix = GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            // Both prefixes are computed while _certificateProvider.CaCertificate still holds the
            // old CA, which is why the provider is only updated afterwards; moving that assignment
            // earlier would make the old and new prefixes identical.
            var newOnBoardingPrefix = GetOnBoardingPrefix(nextCaCertificate);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, oldOnBoardingPrefix, newOnBoardingPrefix);

            // Use next CA certificate
            _certificateProvider.CaCertificate = nextCaCertificate;
            // Flags a forced VPN certificate update after the switch to the new CA.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// Returns true with the seed when the controller returns one; on a null seed or an
        /// IOException or HttpException it logs and returns false with otpSeed null, while other
        /// exceptions propagate.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;
            try
            {
                // Only a CredentialProvider contributes its password; any other provider type
                // sends null.
                otpSeed = _coreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during OTP initialization has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Asks the controller for an on-boarding OTP seed, retrying once after a CA migration, and
        /// turns IO errors into an ErrorMessageException with the raw reason and HTTP errors into
        /// the generic internal error.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException e)
            {
                if (!e.InvalidCa || !MigrateNextCaCertificate())
                {
                    throw;
                }

                // The retry runs inside a catch clause, so an IOException or HttpException from it
                // is not handled by the clauses below and propagates as is.
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP seed initialization has failed." +
                          $" Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Completes on-boarding with an OTP and handles the response like UpdateClaimsToken;
        /// returns null when the user canceled meanwhile, so callers must expect a null result.
        /// </summary>
        public PostAuthenticationResponse ValidateOnBoardingOtp(IdentityProvider identityProvider, IOtpSeed seed,
            string otp, Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");
            try
            {
                // A push seed that asks for the password sends the credential provider's password
                // in place of the typed OTP.
                if (seed is PushOtp { SendPassword: true } && identityProvider is CredentialProvider cp)
                {
                    otp = cp.Credentials.Password;
                }

                // The RADIUS state continues an existing challenge; seeds without a timeout send
                // 0.
                var radiusState = (seed as RadiusChallenge)?.State;

                AuthenticationData authenticationData;
                try
                {
                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider,
                        _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, radiusState,
                        (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException e)
                {
                    if (!e.InvalidCa || !MigrateNextCaCertificate())
                    {
                        throw;
                    }

                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider,
                        _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, radiusState,
                        (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }

                // The key is computed after the call, so after a CA migration the cookie is stored
                // under the new CA's key.
                var onBoardingKey = DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate,
                    identityProvider, _systemInformationProvider.DeviceInfo);
                // On cancellation the cookie is kept but the response is dropped; if the key is
                // null, cancellation is not checked and the response is processed normally.
                if (isCanceled() && onBoardingKey != null)
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the " +
                             "authentication response but storing the on-boarding cookie.");

                    _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);

                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");
                var preAuthResult = HandlePostAuthentication(authenticationData, onBoardingKey);
                identityProvider.DiscardToken();

                return preAuthResult;
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " +
                          e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e) when (e is not HttpPreconditionFailedException)
            {
                string errorMessage = null;

                // A 401 body is read as an authentication error; failure type "Login" means the
                // first-factor login has expired, so the token is discarded and
                // OnBoardingLoginException sends the user back to log in.
                if (e.StatusCode is (int)HttpStatusCode.Unauthorized)
                {
                    var authenticationFailure =
                        Serializer.ToObject<AuthenticationErrorContract>(e.Body);
                    if (authenticationFailure.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the " +
                                 "initial authentication has expired.");
                        identityProvider.DiscardToken();
                        throw new OnBoardingLoginException();
                    }

                    errorMessage = authenticationFailure.Message;
                }

                var radiusState = (seed as RadiusChallenge)?.State;
                // With a non-empty RADIUS state, a 401 or 500 asks the caller to restart the
                // challenge instead of showing an OTP error.
                if (!string.IsNullOrEmpty(radiusState) && e.StatusCode is (int)HttpStatusCode.Unauthorized
                    or (int)HttpStatusCode.InternalServerError)
                {
                    throw new RadiusReinitializeException(e, errorMessage);
                }

                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                var invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                // The display text depends on whether the seed was push or FIDO2 and on whether
                // the status counts as invalid input; the 401 detail, if any, travels as the
                // second message.
                var message = GetOtpErrorMessage((seed is PushOtp), seed is FIDO2Otp, invalidInput);
                throw new ErrorMessageException(message, errorMessage);
            }
            catch (ArgumentException e)
            {
                // The exception's own message is appended in parentheses to the
                // contact-administrator text.
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message +
                                                ")");
            }
            catch (FormatException e)
            {
                // A FormatException raised in the try block is logged in full but shown only as
                // the contact-administrator text.
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Sends an OTP for a remedy action and replaces the claims token on success; unlike
        /// ValidateEnterPassword it reports failures by throwing ErrorMessageException or
        /// RadiusReinitializeException.
        /// </summary>
        public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info,
            Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");
            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // Send password authentication info when initiating push
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider cp)
                {
                    info.Otp = cp.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                var newClaimsToken = _coreApi.GetOtpAuthenticationClaimsToken(
                    _tokenProvider.ClaimsToken, info
                );
                // Cancellation is checked before the null check, so a canceled request returns
                // normally even if no token came back.
                if (isCanceled())
                {
                    Log.Info("Successfully got a new claims token with OTP for " +
                             $"{info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding " +
                             "it.");
                    return;
                }

                if (newClaimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with OTP for " +
                             $"{info.RemedyProperties.ClaimSuffix}."
                    );
                    _tokenProvider.ClaimsToken = newClaimsToken;
                    return;
                }

                // Reached when the call returned no token and the user did not cancel.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP authentication has failed. Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string detailedMessage = null;
                if (e.StatusCode is (int)HttpStatusCode.Unauthorized)
                {
                    var failureData = Serializer.ToObject<RestErrorContract>(e.Body);
                    detailedMessage = failureData.Message;
                }

                // Here any non-null State, including an empty one, turns a 401 or 500 into a
                // reinitialization request.
                if (info.State != null && e.StatusCode is (int)HttpStatusCode.Unauthorized
                                           or (int)HttpStatusCode.InternalServerError)
                {
                    throw new RadiusReinitializeException(e, detailedMessage);
                }

                // Handles OTP authentication and off-boarding errors
                Log.Error("Request to controller during OTP authentication has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                var invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                // The push and FIDO2 flags come from the request information rather than from a
                // seed object.
                var message = GetOtpErrorMessage(info.Push, info.FIDO2, invalidInput);
                throw new ErrorMessageException(message, detailedMessage);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Reports success through the return value: every failure handled here sets errorMessage
        /// and returns false, while exceptions not caught below still propagate.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;
            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var newClaimsToken = _coreApi.GetEnterPasswordClaimsToken(
                    _tokenProvider.ClaimsToken, info
                );
                if (newClaimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with Password for " +
                             $"{info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = newClaimsToken;
                    return true;
                }

                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException e)
            {
                // Handles Password authentication and off-boarding errors
                Log.Error("Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                var message = DisplayMessages.InternalError;
                // For invalid-input statuses the text follows the credential that was sent,
                // checked in order SAML token, signed data, password; e.g. info with both a SAML
                // token and signed data yields SamlFailed, and other statuses give the internal
                // error text.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        message = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        message = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        message = DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(message);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during Password authentication has failed. Reason: " +
                          e.Message);
                errorMessage = new ErrorMessage(e.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        /// <summary>
        /// The zip file is deleted in the finally block whether the upload succeeds or throws, so
        /// callers cannot reuse it after this call.
        /// </summary>
        public void UploadLogs(string id, string hostname, string zipPath)
        {
            try
            {
                _coreApi.UploadLogs(_tokenProvider.ClaimsToken, zipPath, id, hostname);
            }
            finally
            {
                File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Reads the old CA from the certificate provider, so it must run before the provider's CA
        /// is replaced; when either certificate is null the profiles are not touched.
        /// </summary>
        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            var newThumbprint = nextCaCertificate?.GetSha256ThumbprintLower();
            var oldThumbprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();

            if (newThumbprint == null || oldThumbprint == null)
            {
                return;
            }

            _setup.MigrateProfilesCaFingerprints(oldThumbprint, newThumbprint);
        }

        public string SignVpnCertificate(string rsaPublicKey)
        {
            // Signs the given RSA public key with the current claims token; the certificate
            // provider reaches this through the interface when it fetches a VPN certificate.
            return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            // Takes an explicit controller URL and sends no claims token.
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        public string GetNextCaCertificate()
        {
            // Requests the controller's next CA certificate using the current claims token.
            return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
        }

        public void Logout()
        {
            // Logs out the session identified by the current claims token; the token provider's
            // stored tokens are not cleared here.
            _coreApi.Logout(_tokenProvider.ClaimsToken);
        }
    }
}
