/*
 * Calls the Controller's REST API through an IRestFetcher. Each public call builds a request
 * contract and, where a claims token is given, a Bearer header. It then sends them to a fixed
 * path, with the HTTP verb put in front as "GET:" or "POST:". Most calls go through Request, which
 * turns a not-acceptable reply into ControllerApiVersionIncompatibleException so that
 * ControllerCoreApi can retry with the Controller's maximum version. Authentication replies become
 * AuthenticationData in RequestAuthenticationResponse, and OTP initialization replies become a
 * seed object in ToSeed. Connect runs before any request, and each instance remembers whether its
 * Controller needs the GET form of OTP seed initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerFetcher : IControllerFetcher
    {
        /// <summary>
        /// Owns the transport; it is connected in Connect and disposed with this object.
        /// </summary>
        private readonly IRestFetcher _fetcher;

        public ControllerFetcher(IRestFetcher fetcher) => _fetcher = fetcher;

        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        private const string UriLogout = "/authentication/logout/";
        /// <summary>
        /// Set to true the first time the POST form of OTP seed initialization is refused with
        /// HttpNotAllowedException. From then on this instance goes straight to the GET form. It is
        /// never reset, so a new fetcher is needed to try POST again.
        /// </summary>
        private bool _oldController;

        public void Connect()
        {
            _fetcher.Connect();
        }

        public void Dispose()
        {
            _fetcher?.Dispose();
        }

        /// <summary>
        /// The header carries the claims token and, when given, the device claims token, both in
        /// one JSON contract. With no device claims token, UntrustedClaimsToken is left unset.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(
            ClaimsToken claimsToken,
            DeviceClaimsToken? deviceClaimsToken = null)
        {
            AuthTokenContract claimsTokenContract;
            if (deviceClaimsToken != null)
            {
                claimsTokenContract = new AuthTokenContract
                    { ClaimsToken = claimsToken.Token, UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken) };
            }
            else
            {
                claimsTokenContract = new AuthTokenContract
                    { ClaimsToken = claimsToken.Token };
            }

            AuthorizationHeader header = new AuthorizationHeader
                { Authorization = CreateAuthorizationBearer(claimsTokenContract) };
            // Only the length is logged, so the token itself does not reach the log. A 30-byte
            // JSON body gives 40 Base64 characters and a logged size of 47.
            Log.Debug($"AuthorizationHeader size={header.Authorization.Length}");
            return header;
        }

        /// <summary>
        /// Serializes the contract to UTF-8 JSON, Base64-encodes it, and prefixes "Bearer ". This
        /// is a plain encoding, not a signature or encryption.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var contentBytes = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            var base64Content = Convert.ToBase64String(contentBytes);

            return "Bearer " + base64Content;
        }

        /// <summary>
        /// Central request path for all calls except UploadLogs. The location string is the verb
        /// and path joined by a colon. extraTimeout is passed through to the fetcher unchanged.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn? data, AuthorizationHeader? header = null,
            int extraTimeout = 0)
            where TOut : new()
        {
            try
            {
                return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            }
            catch (HttpNotAcceptableException e)
            {
                // The error body is parsed so that the exception can carry the version the
                // Controller supports. ControllerCoreApi.GetCaCertificate reads that as MaxVersion
                // and retries with it.
                var body = NotAcceptableRestErrorContract.FromBody(e.Body);
                throw new ControllerApiVersionIncompatibleException(e.Message, e, body);
            }
        }

        public void ResetConnection()
        {
            _fetcher.ResetConnection();
        }

        /// <summary>
        /// Every authentication-style call is a POST and shares this response shape. The raw token
        /// string is parsed into a ClaimsToken, and the remaining response fields are copied into
        /// AuthenticationData as they are.
        /// </summary>
        private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract,
            AuthorizationHeader? authorizationHeader,
            string location,
            int extraTimeout = 0)
        {
            var response = Request<AuthenticationResponseContract, TContract>("POST:" + location,
                authenticationContract,
                authorizationHeader,
                extraTimeout);
            var claimsToken = TokenParser.ParseClaimsToken(response.ClaimsToken);
            return new AuthenticationData(
                claimsToken,
                response.OnDemandClaims,
                response.DeviceScriptChecksums,
                response.OnBoardingCookie,
                response.DnsServers,
                response.DnsSearchDomains,
                response.BlockLocalDnsRequests,
                response.EnforceWindowsNetworkProfileAsDomain,
                response.PasswordWarning,
                response.InactivityTimeoutMinutes,
                response.NetworkInactivityTimeoutEnabled);
        }

        /// <returns>The initialized Otp seed.</returns>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            // Skips the POST attempt once this Controller is known to reject it. The GET form
            // sends only the provider id, so the password is not used on that path.
            if (_oldController)
            {
                return OldInitializeOtpSeed(claimsToken, providerId);
            }

            Log.Trace("[InitializeOtpSeed]");
            AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);
            try
            {
                var response = Request<OtpInitializationResponseContract, object?>("POST:" + UriInitializeOtpSeedPost,
                    new OtpInitializeRequestContract
                    {
                        UserPassword = password,
                        ProviderId = providerId.ToString()
                    }, header);
                return response.ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }

        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);
            // The Guid is formatted into the query with its default hyphenated form. No request
            // body is sent.
            var response = Request<OtpInitializationResponseContract, object?>("GET:" + string.Format(UriInitializeOtpSeedGet, providerId), null, header);
            return response.ToSeed();
        }

        /// <summary>
        /// Authenticates towards the Controller and acquire a ClaimToken.
        /// </summary>
        public AuthenticationData GetClaimsToken(IdentityProvider provider,
            DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");
            LoginContract loginContract =
                provider.CreateAuthenticationContract(deviceInfo);
            // The on-boarding cookie is put on the contract even when null. The serializer decides
            // whether it is written out.
            loginContract.OnBoardingCookie = onBoardingCookie;
            AuthorizationHeader? header = null;

            // Without an existing token the request goes out with no Authorization header, as a
            // first login. With a token, the Controller receives it for re-login or claim updates.
            if (claimsToken != null) // re-login or update claims
            {
                header = CreateAuthorizationHeader(claimsToken);
            }
            return RequestAuthenticationResponse(loginContract, header, UriAuthentication);
        }

        /// <summary>
        ///     Refreshes ClaimsToken (i.e. updates the device governing the token).
        /// </summary>
        /// <returns>A refreshed ClaimsToken.</returns>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");
            AuthorizationHeader? header = CreateAuthorizationHeader(claimsToken);
            // GET with no body. Only the claims token is taken from the reply, and the other
            // AuthenticationResponseContract fields are dropped.
            var response = Request<AuthenticationResponseContract, AuthTokenContract>("GET:" + UriAuthenticationRefresh,
                null,
                header);
            return TokenParser.ParseClaimsToken(response.ClaimsToken);
        }

        /// <param name="claimsToken">Claims token to include in header.</param>
        /// <param name="deviceClaimsToken">DeviceClaimsToken token to include in header.</param>
        /// <returns>Authorization data about a session.</returns>
        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken)
        {
            // Passed as extraTimeout so this call waits longer than the fetcher's base timeout.
            // Its unit is whatever the fetcher uses.
            const int extraTimeout = 5;

            try
            {
                AuthorizationHeader? header = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                var response = Request<AuthorizationResponseContract, AuthTokenContract>("GET:" + UriAuthorization,
                    null,
                    header,
                    extraTimeout);

                return TokenParser.ParseAuthorizationData(response);
            }
            catch (ArgumentNullException)
            {
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
                throw;
            }
        }


        /// <returns>The initialized Otp seed.</returns>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            // Sent without an Authorization header: the device is not yet on-boarded, so the login
            // contract alone identifies the request.
            LoginContract loginContract
                = provider.CreateAuthenticationContract(deviceInfo);
            var response =
                Request<OtpInitializationResponseContract, LoginContract>("POST:" + UriInitializeOnBoardingOtpSeed,
                    loginContract, null);
            return response.ToSeed();
        }

        /// <summary>
        ///     On-boards with an OTP seed.
        /// </summary>
        public AuthenticationData OnBoardWithOtp(IdentityProvider provider,
            ClaimsToken? claimsToken,
                DeviceInfo deviceInfo,
                string? otp,
                string? onBoardingRadiusState,
                int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            AuthorizationHeader? header = null;

            LoginContract loginContract = provider.CreateAuthenticationContract(deviceInfo);
            // The OTP and the RADIUS state travel inside the login contract rather than in a
            // separate OTP contract. Both may be null.
            loginContract.Otp = new OnBoardingOtp
                { Otp = otp, State = onBoardingRadiusState };
            if (claimsToken != null) // re-login or update claims
            {
                header = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(loginContract, header, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        public ClaimsToken? GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");
            AuthorizationHeader? header = CreateAuthorizationHeader(claimsToken);

            // An empty or null State selects the plain OtpContract. Any non-empty State selects
            // RadiusOtpContract, which also carries that state back to the Controller. For
            // example, State "" gives OtpContract, and State "abc" gives RadiusOtpContract with
            // State "abc".
            var otpContract = string.IsNullOrEmpty(info.State)
                ? new OtpContract
                    { ClaimSuffix = info.RemedyProperties.ClaimSuffix, Otp = info.Otp, ProviderId = info.RemedyProperties.ProviderId }
                : new RadiusOtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                    State = info.State
                };
            var response = RequestAuthenticationResponse(otpContract, header, UriOtpAuthentication, info.Timeout);
            // Only the claims token from the authentication reply is returned to the caller.
            return response.ClaimsToken;
        }

        public ClaimsToken? GetEnterPasswordClaimsToken(ClaimsToken? claimsToken, EnterPasswordInfo? info)
        {
            Log.Debug($"'{info}'");
            AuthorizationHeader? header = CreateAuthorizationHeader(claimsToken);

            var passwordContract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = (info.RemedyProperties.ProviderId != Guid.Empty) ? info.RemedyProperties.ProviderId.ToString() : null
            };

            var response = RequestAuthenticationResponse(passwordContract, header, UriEnterPassword);
            return response.ClaimsToken;
        }


        /// <returns>The signed certificate.</returns>
        public string? SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            // The public key is posted in a PublicKeyContract, and the Controller returns the
            // signed certificate text.
            AuthorizationHeader? header = CreateAuthorizationHeader(claimsToken);
            var contract = new PublicKeyContract
            {
                PublicKey = publicKey
            };
            var response =
                Request<CertificateContract, PublicKeyContract>("POST:" + UriSignCertificate, contract, header);
            return response?.Certificate;
        }


        /// <returns>CA certificate.</returns>
        public string? GetCaCertificate()
        {
            Log.Debug("Retrieve CaCertificate");
            // No Authorization header, so this works before any claims token exists.
            // ControllerCoreApi calls it on a short-lived fetcher created only for this request.
            var response = Request<CertificateContract, object?>("GET:" + UriCaCertificate, null);
            return response?.Certificate;
        }

        /// <returns>Next CA certificate.</returns>
        public string? GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");
            // Unlike GetCaCertificate, the next CA certificate needs a claims token.
            AuthorizationHeader? header = CreateAuthorizationHeader(claimsToken);
            var response = Request<CertificateContract, object?>("GET:" + UriNextCaCertificate, null, header);
            return response?.Certificate;
        }

        public ProviderNameObject? GetProviderByName(string name)
        {
            try
            {
                // The name is escaped as one path segment, so "My IdP" becomes "My%20IdP".
                var response =
                    Request<ProviderNameObject, object?>("GET:" + UriProviderNames + Uri.EscapeDataString(name), null);
                return response;
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        public ProviderNameObject? GetProviderById(Guid id)
        {
            try
            {
                // A Guid string holds only hex digits and hyphens, so escaping leaves it
                // unchanged.
                var response =
                    Request<ProviderNameObject, object?>("GET:" + UriProviderNamesId + Uri.EscapeDataString(id.ToString()), null);
                return response;
            }
            catch (Exception e) when (e is HttpNotFoundException or System.IO.IOException)
            {
                return null;
            }
        }


        /// <returns>List of scripts and the submitted script files.</returns>
        public List<DeviceScriptFileContract>? DownloadScripts(ClaimsToken claimsToken,
            IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("Downloading scripts");
            var header = CreateAuthorizationHeader(claimsToken);
            // Each name is URL-encoded and then repeated as a name parameter. For ["a b","c"] the
            // query is "?name=a+b&name=c". An empty sequence gives "?name=".
            var scripts = string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode));
            var response = Request<DeviceScriptFilesContract, object?>(
                "GET:" + UriDeviceScriptsDownload + $"?name={scripts}",
                null,
                header);
            return response.Data;
        }

        public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string hostname)
        {
            Log.Debug("Uploading logs");
            AuthorizationHeader? header = CreateAuthorizationHeader(claimsToken);
            var uriUploadLogs = string.Format(UriUploadLogs, id, hostname);

            // Calls the fetcher's Upload directly rather than Request. A not-acceptable reply
            // therefore surfaces as the fetcher's own exception and is not turned into a version
            // error.
            _fetcher.Upload(uriUploadLogs, filePath, header);
        }

        public void Logout(ClaimsToken claimsToken)
        {
            AuthorizationHeader? header = CreateAuthorizationHeader(claimsToken);
            // POST with no body, and the reply is discarded.
            Request<object, object?>("POST:" + UriLogout, null, header);
        }
    }

    internal static class OtpSeedContractExtension
    {
        /// <summary>
        /// Chooses the seed type from the Type string the Controller sends. Any other value,
        /// including null, is treated as a user whose seed is already set up and yields NoSeed.
        /// </summary>
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info("New OTP Secret is received.");
                    return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
                case "RadiusChallenge":
                    Log.Info("Radius Challenge received. Message: " + otpInitializationResponseContract.ResponseMessage);
                    return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State, otpInitializationResponseContract.Timeout, otpInitializationResponseContract.InputType);
                case "Push":
                    Log.Info("Push OTP received.");
                    return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
                case "Fido2":
                    Log.Info("FIDO2 OTP received.");
                    return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
                default:
                    Log.Info("OTP seed is already initialized for this user.");
                    return new NoSeed(otpInitializationResponseContract.InputType);
            }
        }
    }
}
