/*
 * Drives the client side of logging in to a controller. InitializeController runs first: it
 * records the controller URL, retrieves the controller's CA certificate and checks it against the
 * expected fingerprint, or against the next one during a CA migration, and then resolves the
 * identity provider by name. Login, or LoginWithOnBoardingOtp once an on-boarding OTP has been
 * requested, then obtains a claims token, entitlement tokens and a VPN certificate through
 * ControllerApi, in that order. The stored URL and identity provider are shared by every stage,
 * and IsOperationValid checks them. Lower-level HTTP, I/O and certificate exceptions become
 * ErrorMessageException or IOErrorMessageException carrying display messages.
 */
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Spa;
using Shared.Cryptography;
using Shared.Client.Logic.Components.Controller;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller;

public class ControllerLoginApi : IControllerLoginApi, IDisposable
{
    /// <summary>
    /// Every controller request goes through controllerApi, while certificateProvider and
    /// tokenProvider hold the CA certificate and the login tokens that CleanLoginTokens clears.
    /// </summary>
    private readonly ControllerApi controllerApi;
    private readonly ICertificateProvider certificateProvider;
    private readonly ISecureStorage secureStorage;
    private readonly ITokenProvider tokenProvider;
#pragma warning disable IDE0052
    /// <summary>
    /// Passed unchanged to certificateProvider.RetrieveCaCertificate when a controller is set.
    /// </summary>
    private readonly bool requireCaCertificateInSystemStorage;
#pragma warning restore IDE0052

    // Login data, used by this and other stages. Will be overridden in case of new login, reconnect, etc.
    private ControllerUrl? _controllerUrl;
    /// <summary>
    /// Set by InitializeController, then replaced in Login with the provider chosen in the login
    /// data; CleanUp sets both fields back to null.
    /// </summary>
    private IdentityProvider? _identityProvider;

    public ControllerLoginApi(ControllerApi controllerApi,
        ICertificateProvider certificateProvider,
        ISecureStorage secureStorage,
        ITokenProvider tokenProvider,
        bool requireCaCertificateInSystemStorage)
    {
        this.controllerApi = controllerApi;
        this.certificateProvider = certificateProvider;
        this.secureStorage = secureStorage;
        this.tokenProvider = tokenProvider;
        this.requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
    }

    /// <summary>
    /// Remove all claims, entitlements and other login related tokens.
    /// </summary>
    private void CleanLoginTokens()
    {
        tokenProvider.ClaimsToken = null;
        tokenProvider.AuthorizationData = null;
        certificateProvider.CleanLoginTokens();
    }

    /// <summary>
    /// Throws InvalidOperationException when no controller URL is set. With checkAll it also throws
    /// when no identity provider is set. Otherwise it returns with no effect.
    /// </summary>
    private void IsOperationValid(bool checkAll = false)
    {
        if (_controllerUrl == null)
        {
            Log.Error($"Login called without Controller URL.");
            throw new InvalidOperationException();
        }

        if (!checkAll)
        {
            return;
        }

        if (_identityProvider == null)
        {
            Log.Error($"Login called without Identity Provider.");
            throw new InvalidOperationException();
        }
    }

    public bool IsControllerInitialized()
    {
        // All three must hold, so this is false before InitializeController has finished and again
        // after CleanUp.
        return _controllerUrl != null && _identityProvider != null && controllerApi.IsInitialized;
    }

    /// <summary>
    /// newCertificate comes back null when the certificate provider's current certificate is kept,
    /// and the fingerprint check below then does not run. newCertificateFingerprint is whichever of
    /// caFingerprint or nextCaFingerprint matched the new certificate.
    /// </summary>
    public void InitializeController(ControllerUrl controllerUrl, string? caFingerprint,
        string? identityProviderName, string? nextCaFingerprint,
            out IdentityProvider identityProvider, out string? newCertificate, out string? newCertificateFingerprint)
    {
        // Starts as null so that it stays null when no new certificate is returned.
        newCertificateFingerprint = null;
        SetNewController(controllerUrl, out newCertificate);
        if (!string.IsNullOrEmpty(newCertificate))
        {
            // Either CA must match the one retrieved from URL or in case of CA migration nextCA must match.
            if(string.IsNullOrEmpty(caFingerprint))
            {
                // A newly retrieved certificate can't be checked without an expected fingerprint,
                // so it is rejected rather than accepted unchecked.
                Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");

                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }

            // The lowercase SHA-256 thumbprint of the retrieved certificate. CheckFingerprints
            // compares it case-insensitively.
            var thumb = newCertificate.GetSha256ThumbprintLower();
            if (!CheckFingerprints(thumb, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
            {
                // Cleared because CheckFingerprints sets its out value to nextCaFingerprint even
                // when that fingerprint does not match.
                newCertificateFingerprint = null;
                Log.Warn("CA fingerprint does not match the one from the URL. " +
                    $"URL: {caFingerprint}, Controller: {thumb}\n" +
                    $"Full Certificate: {newCertificate}");

                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            Log.Info("CA fingerprint verified.");
        }

        // Runs only after the certificate has passed. _identityProvider is assigned only if the
        // fetch succeeds, but _controllerUrl has already been replaced by SetNewController.
        identityProvider = FetchIdentityProvider(identityProviderName);
        Log.Info($"Identity Provider {identityProviderName} found.");
        _identityProvider = identityProvider;
    }

    /// <summary>
    /// Perform the necessary actions for preparing a login retrial.
    /// This does have common part with <see cref="CleanUp"/>.
    /// Only parent class should call this method directly.
    /// </summary>
    public void ResetConnection()
    {
        controllerApi.ResetConnection();
    }

    /// <summary>
    /// Checks the current fingerprint first, then the next one. Example: controller "AB12" with
    /// caFingerprint "ab12" gives true with "ab12". With caFingerprint "ff00" and next "ab12" it
    /// gives true with "ab12". With next null it gives false.
    /// </summary>
    private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint, string? nextCaFingerprint,
        out string? matchingFingerprint)
    {
        if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
        {
            matchingFingerprint = caFingerprint;
            return true;
        }

        matchingFingerprint = nextCaFingerprint;
        return !string.IsNullOrEmpty(nextCaFingerprint)
               && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Set a new controller and prepare controller API to handles requests to new controller
    /// For this method to finish without errors, the certificate from the database inside the
    /// certificate provider must be the same as the one from the URL.
    /// </summary>
    /// <param name="controllerUrl"></param>
    /// <param name="newCertificate">
    /// The current certificate from certificate provider.
    /// Can return null if the current certificate from cert provider is used without any change.
    /// In this case, the output should be ignored.
    /// Otherwise, certificate store should be updated implicitly.</param>
    /// <exception cref="ErrorMessageException"></exception>
    private void SetNewController(ControllerUrl controllerUrl, out string? newCertificate)
    {
        // Stored before any network call, so it stays set even when retrieval fails, and the log
        // messages in later stages use it.
        _controllerUrl = controllerUrl;

        Log.Debug($"HostInfo '{controllerUrl}'");
        // Trigger certificate retrieval.
        try
        {
            newCertificate = certificateProvider.RetrieveCaCertificate(controllerUrl,
                controllerApi, secureStorage, requireCaCertificateInSystemStorage);

            try
            {
                // A null newCertificate means the provider's existing CA certificate is reused, so
                // that certificate is used for initialization.
                controllerApi.Initialize(controllerUrl, newCertificate ?? certificateProvider.CaCertificate!);
            }
            catch (CertificateInvalidException e)
            {
                // Cleared so the caller treats the result as an unchanged certificate. The method
                // fails only when the error is not about the CA or when switching to the next CA
                // certificate fails.
                newCertificate = null;
                if (!e.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                {
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
            }
        }
        catch (ApiVersionIncompatibleException e)
        {
            newCertificate = null;
            Log.Error(
                $"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");

            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            // This handler receives certificate failures raised by RetrieveCaCertificate itself;
            // failures raised by Initialize are handled in the inner block above.
            Log.Error($"SSL certificate of controller '{controllerUrl}' " +
                      $"was not accepted even with the next CA. Details: {e.Message}");

            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        catch (HttpException e)
        {
            // Status codes below 500 mean the endpoint refused the request, so the URL is reported
            // as not a controller; 500 and above count as a server fault. Example: 404 gives
            // NotAController and 503 gives InternalError.
            if (e.StatusCode < 500)
            {
                // NotFound (404), MethodNotAllowed (405) or other user error.
                Log.Error(
                    $"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");

                throw new ErrorMessageException(DisplayMessages.NotAController);
            }
            Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (IOException e)
        {
            Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");

            // I/O failures keep their original message but are wrapped in IOErrorMessageException,
            // separate from the other display errors.
            throw new IOErrorMessageException(e.Message);
        }
    }

    private IdentityProvider FetchIdentityProvider(string? identityProviderName)
    {
        try
        {
            // The name is passed as is, even when null. A null contract means no provider of that
            // name exists.
            var providerContract = controllerApi.FetchIdentityProviderByName(identityProviderName);

            if (providerContract == null)
            {
                Log.Info($"Identity Provider {identityProviderName} could not be found.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }

            return IdentityProvider.CreateDefaultProviderFromContract(providerContract);
        }
        catch (HttpException e)
        {
            if (e.StatusCode < 500)
            {
                // NotFound (404), MethodNotAllowed (405) or other user error.
                Log.Error($"Request to controller '{_controllerUrl}' " +
                          $"during provider name retrieval has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }
            Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

#region Login
    public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages)
    {
        // Only the URL is checked here because the identity provider is taken from loginData on
        // the next line.
        IsOperationValid();
        // We allow the picking of identity providers. If not explicitly set by URLs.
        _identityProvider = loginData.IdentityProvider;
        Log.Info($"Logging in using '{_identityProvider.Name}'.");
        try
        {
            // The order matters: the claims token comes first, entitlement retrieval relies on it
            // (see its InvalidClaimsTokenException handler), and the VPN certificate comes last.
            // Any exception skips the remaining steps.
            LoginController(loginData, displayMessages);
            RetrieveEntitlementToken(loginData);
            UpdateVpnToken();
            Log.Debug($"Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // Every handler below clears the claims token, the authorization data and the
            // certificate provider's tokens, so no partly completed login leaves tokens behind.
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ErrorMessageException)
        {
            Log.Debug($"Failed to login.");
            CleanLoginTokens();
            throw;
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error(
                $"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (OnBoardingOtpException)
        {
            // Rethrown so the caller can show the OTP dialog and then continue with
            // LoginWithOnBoardingOtp.
            Log.Info("Two factor authentication required for on-boarding.");
            CleanLoginTokens();
            throw;
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            CleanLoginTokens();
            throw new ErrorMessageException(e.Message);
        }
    }

    public void LoginWithOnBoardingOtp(LoginData loginData, string otp, Func<bool>? isCanceled)
    {
        // Needs both the URL and the identity provider. OTP validation takes the place of the
        // claims step, and unlike Login, no handler here clears tokens.
        IsOperationValid(true);
        try
        {
            // The response may be null; the null-conditional then passes a null warning and no
            // consumable is added.
            var response = controllerApi.ValidateOnBoardingOtp(_identityProvider!,
                loginData.OnBoardingOtpSeed, otp, isCanceled);
            AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);
            RetrieveEntitlementToken(loginData);
            UpdateVpnToken();
            Log.Debug($"Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            //No entitlement and entitlement with 0 tokens are the same in SAML on-boarding.
            if(loginData.IdentityProvider is SamlProvider)
            {
                // For SAML the raw exception reaches the caller, while other providers get the
                // NoEntitlementToken display message.
                throw;
            }

            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error(
                $"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");

            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            throw new ErrorMessageException(e.Message);
        }
    }

    public ProviderNameObject GetProviderDetails(string providerName)
    {
        try
        {
            Log.Info($"Fetching provider details for '{providerName}'.");
            // On a certificate failure it retries once, after switching to the next CA
            // certificate. Errors not about the CA, or a failed switch, become
            // IOErrorMessageException.
            return controllerApi.FetchIdentityProviderByName(providerName);
        }
        catch (CertificateInvalidException e)
        {
            if (!e.InvalidCa || !controllerApi.MigrateNextCaCertificate())
            {
                throw new IOErrorMessageException(e.Message);
            }

            return controllerApi.FetchIdentityProviderByName(providerName);
        }
    }

    /// <summary>
    /// This call will validate the claims token.
    /// Will throw if validation fails.
    /// </summary>
    private void LoginController([NotNull]LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
    {
        // Throws instead of returning a status. Each failure type is mapped to a specific
        // exception, which Login then translates or passes on.
        Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);

        // In master, we are not allowed to reuse an old certificate during login.
        certificateProvider.CleanLoginTokens();
        try
        {
            // A null response is turned into an ArgumentNullException. Because that is thrown
            // inside this try, the ArgumentException handler below catches it and reports
            // PleaseContactYourAdministrator with the exception message.
            var response = controllerApi.UpdateClaimsToken(loginData.IdentityProvider);
            if(response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }
            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (CertificateInvalidException e)
        {
            if(!e.InvalidCa || !controllerApi.MigrateNextCaCertificate())
            {
                // Rethrown unchanged; Login turns it into an ErrorMessageException carrying the
                // certificate error message.
                throw;
            }

            // One retry after migration, through this method's handlers again; a second
            // certificate failure finds no next CA left and is rethrown.
            LoginController(loginData, authenticationDisplayMessage);
        }
        catch (HttpSeeOtherException)
        {
            // The eventual OTP provider will decide what to do for this response.
            throw;
        }
        catch (HttpNotAcceptableException e)
        {
            // Separate controller version mismatch from the generic users-input related errors.
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");

            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpUnauthorizedException)
        {
            // The provider's token is discarded so that the next attempt does not reuse the
            // rejected credentials, while the controller setup stays in place.
            Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
            // Don't break the connection when the credentials don't verify.
            _identityProvider!.DiscardToken(true);
            throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
        }
        catch (HttpPreconditionFailedException e)
        {
            // The body of the HTTP 412 response tells whether a regular OTP is needed. The
            // exception carries the message and username for the OTP dialog.
            var body = e.Body.ToObject<OnBoardingRestErrorContract>();
            // If on-boarding is not available, fallback to regular OTP.
            if (body.OtpRequired)
            {
                throw new OnBoardingOtpException
                {
                    OtpMessage = body.OtpMessage!,
                    Username = body.Username!
                };
            }

            Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. {body.Message}");

            throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
        }
        catch (HttpException e)
        {
            // C# uses the first matching catch, so the more specific HTTP exception handlers above
            // take precedence and this one receives every other HTTP error.
            Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (CryptographicException e)
        {
            // Base 64 or any other content format issues.
            throw new ErrorMessageException(e.Message);
        }
        catch (ArgumentException e)
        {
            // E.g. missing policies
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
        }
        catch (System.FormatException e)
        {
            // Full exception is logged while the user only sees a generic message.
            Log.Error($"JSON parsing error. {e}");
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Consumables are only queued on the login data here; showing them is left to whoever consumes
    /// loginData.
    /// </summary>
    private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract? passwordWarning)
    {
        if (passwordWarning != null)
        {
            loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
        }
    }

    /// <summary>
    /// This call will validate the entitlement token(s).
    /// Will throw if validation fails.
    /// </summary>
    private void RetrieveEntitlementToken(LoginData loginData)
    {
        // validate only at code level.
        IsOperationValid(true);
        try
        {
            Log.Info("Getting entitlement tokens for the first time.");

            //Fetch new tokens
            var authorizationData = controllerApi.UpdateEntitlementTokens();
            // An empty token list counts as no entitlement. Login turns the resulting
            // NoEntitlementException into the NoEntitlementToken message, and
            // LoginWithOnBoardingOtp rethrows it for SAML.
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Debug("Successfully retrieved entitlement token(s) during login.");
                UpdateLoginData(loginData, authorizationData);
            }
            else
            {
                Log.Info("No entitlement token could be retrieved during login.");
                throw new NoEntitlementException();
            }
        }
        catch (System.IO.IOException e)
        {
            Log.Error(
                $"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                $" Reason: {e.Message}");

            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpLicenseException e)
        {
            Log.Warn(
                $"The user license limit has been reached on the controller '{_controllerUrl}'.");
            // The HTTP status code is kept on the display exception along with the license
            // message.
            throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            // Unlike the claims step, the server's own error message is shown to the user here.
            throw new ErrorMessageException(e.Message);
        }
        catch (System.FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
        catch (InvalidClaimsTokenException e)
        {
            Log.Warn("Claims token update failed: " + e.Message);
            // This instance is separate of 'HttpUnauthorizedException'
            // as invalid claim token while trying to get entitlement token means it already expired somehow.
            throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
        }
    }

    /// <summary>
    /// The message of the day is queued only when it is non-empty. ForceKeepMeSignedIn becomes null
    /// when the controller sends no client settings.
    /// </summary>
    private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
    {
        if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
        {
            loginData.Consumables.Add(MotdConsumable.GetFullScreen(authorizationData.MessageOfTheDay));
        }

        // 15.1+: Forcing this UI option as it is controlled by the controller.
        loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
    }

    private void UpdateVpnToken()
    {
        // validate only at code level.
        IsOperationValid(true);
        try
        {
            Log.Info("Updating vpn certificate.");
            // Fetch new tokens
            if (controllerApi.UpdateVpnCertificate())
            {
                Log.Debug("Successfully retrieved vpn certificate during login.");
            }
            else
            {
                Log.Info("Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
        }
        catch (System.IO.IOException e)
        {
            Log.Error(
                $"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                $" Reason: {e.Message}");

            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpException e)
        {
            Log.Error(
                $"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(e.Message);
        }
    }
#endregion

    /// <summary>
    /// Call when we are about to show the OTP dialog.
    /// </summary>
    public IOtpSeed InitializeOnBoardingOtpSeed()
    {
        // Uses the identity provider stored by InitializeController or Login without checking it
        // first.
        return controllerApi.InitializeOnBoardingOtpSeed(_identityProvider!);
    }

    /// <summary>
    /// Perform the necessary actions for invalidating the current instance.
    /// </summary>
    public void CleanUp()
    {
        // After this, IsControllerInitialized returns false and InitializeController must run
        // again before any login.
        CleanLoginTokens();
        _controllerUrl = null;
        _identityProvider = null;
        controllerApi.CleanUp();
    }

    #region IDisposable Support

    /// <summary>
    /// Disposing only calls CleanUp, so an instance can still be set up again by
    /// InitializeController.
    /// </summary>
    public void Dispose()
    {
        // We dispose API who will throw if we call requests after this point.
        CleanUp();
    }
    #endregion
}
