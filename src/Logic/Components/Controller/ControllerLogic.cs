/*
 * Runs periodic work against a controller whenever Process is called with the current time, using
 * an increasing retry timer to pace attempts and to back off after failures. Claims and
 * entitlement token updates are tracked in a single state field, `_tokenUpdateStatus`. The Should*
 * predicates read that field, and the helper methods and the callbacks passed to the user-action
 * lifecycle (token renewal, MFA, password warnings) set it. When the controller's certificate is
 * rejected because of its CA, the certificate provider's force-update setting switches between
 * trying the next CA and the old one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller {
    [SuppressMessage("ReSharper", "StringLiteralTypo", Justification = "OS names")]
    public partial class ControllerLogic {
        /// <summary>
        /// States for claims and entitlement token updates. Only one is held at a time, in
        /// `_tokenUpdateStatus`.
        /// </summary>
        private enum TokenUpdateStatus {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken,
            WaitingForMfa
        }

        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private ProviderHandler _providerHandler;

        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;

        private readonly RetryTimer _controllerRetryTimer;
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;
        private readonly ControllerApi _controllerApi;
        private readonly ISiteStatusProvider _siteStatusProvider;

        private readonly bool _isService;
        private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;

        public event LogoutDelegate OnLogout;

        /// <summary>
        /// Starts true and is set back to true on each new claims token. It only takes effect once
        /// the API is initialized and a claims token exists.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        public ControllerLogic(bool isService, ControllerUrl controllerUrl, IdentityProvider identityProvider,
            ControllerApi controllerApi,
            UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
            ISiteStatusProvider siteStatusProvider, int updateDeviceClaimsFrequencySeconds) {
            _isService = isService;
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            // Both validities start as Valid, so the entitlement check in
            // ShouldUpdateEntitlementToken is not blocked before any claims token has been
            // checked.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            // The controller retry timer increases between 1 and 60 seconds of passed time and is
            // created in Inactive behavior.
            _controllerRetryTimer = new RetryTimerIncreasing((TimePassed)1d, (TimePassed)60d, RetryTimer.Behavior.Inactive);
            // The device-claims update period comes from the constructor argument in seconds.
            // ResetDeviceClaimUpdateTimer resets it.
            _updateDeviceClaimsRetryTimer = new RetryTimer((TimePassed)updateDeviceClaimsFrequencySeconds, RetryTimer.Behavior.Normal);
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// Logout runs on a pool task, and the wait for it is capped at 3 seconds so an
        /// unresponsive controller cannot hold up disposal. A logout failure is only logged. If the
        /// wait times out, CleanUp can run while the logout task is still going.
        /// </summary>
        public void Dispose() {
            Task.Run(() => {
                try {
                    Log.Info("Logging out from controller.");
                    _controllerApi.Logout();
                    Log.Debug("Logout successful.");
                } catch (Exception ex) {
                    Log.Info($"Logout failed. Reason: {ex.Message}");
                }
            }).Wait(TimeSpan.FromSeconds(3));

            Log.Debug("Cleaning up controller API.");
            _controllerApi.CleanUp();
        }

        public void ResetRetryTimer() {
            Log.Info("Network should be back up. Let's reset the controller retry timer.");
            _controllerRetryTimer.Reset();
        }

        /// <summary>
        /// Nothing runs until the retry timer has timed out. The timer is restarted with Normal
        /// behavior before the work starts, so any caught failure leaves it running and the next
        /// attempt waits for the retry interval. Only a run that completes without an exception
        /// resets the timer.
        /// </summary>
        public void Process(Time currentTime) {
            if (!_controllerRetryTimer.HasTimedOut(currentTime)) {
                return;
            }

            try {
                _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                InternalProcess(currentTime);
                _controllerRetryTimer.Reset();
            } catch (CertificateInvalidException ex) when (ex.InvalidCa) {
                if (_certificateProvider.CertificationForceUpdate ==
                    CertificationForceUpdate.NextCaCert) {
                    Log.Error(
                        $"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {ex.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                } else {
                    Log.Error(
                        $"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {ex.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                }
            } catch (HttpNotAcceptableException ex) {
                // Unlike the logged cases below, this exception propagates to the caller as an API
                // version incompatibility.
                throw new ApiVersionIncompatibleException(ex.Message, ex);
            } catch (IOErrorMessageException ex) {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {ex.Message}");
            } catch (HttpInternalServerError ex) {
                Log.Error(
                    $"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {ex.Message}");
            } catch (HttpException ex) {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {ex.Message}");
            } catch (IOException ex) {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {ex.Message}");
            } catch (FormatException ex) {
                Log.Error($"JSON parsing error. {ex}");
            }
        }

        /// <summary>
        /// The provider handler is created at most once. Later calls keep the existing handler.
        /// </summary>
        private void InitializeProviderHandler() {
            _providerHandler ??=
                _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
        }

        /// <summary>
        /// Goes through UI-driven renewal when the identity provider needs a UI action. Otherwise
        /// it requests a direct claims token update.
        /// </summary>
        private void UpdateOrRenewClaimsToken() {
            _tokenUpdateStatus = _identityProvider.RequireUiAction
                ? TokenUpdateStatus.StartTokenRenewal
                : TokenUpdateStatus.UpdateClaimsToken;
        }

        /// <summary>
        /// WaitingForMfa keeps ShouldUpdateVpnCertificate false until MFA is resolved. The null
        /// renewal result is reported before the MFA consumable is queued. The consumable's
        /// callbacks do three things: a new token goes to HandleNewClaimsToken, expiry of the MFA
        /// authentication returns to UpdateClaimsToken, and the third callback logs out, not
        /// blocked, with an internal error message.
        /// </summary>
        private void HandleLoginMfa(OnBoardingRestErrorContract onBoardingRestErrorContract) {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");

            _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
            _userActionLifeCycleLogic.TokenRenewalResult(null);
            _userActionLifeCycleLogic.Consume(new RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage,
                HandleNewClaimsToken, HandleAuthenticationForMfaExpired,
                () => {
                    OnLogout?.Invoke(isBlocked: false, new ErrorMessage(DisplayMessages.InternalError));
                }));
        }

        private void HandleAuthenticationForMfaExpired() {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }

        /// <summary>
        /// If the response carries a password warning, it is shown as a consumable. Otherwise any
        /// pending PasswordExpirationAction requests are removed. The state then moves on to
        /// entitlement update, and the next-CA check is re-armed for the new token.
        /// </summary>
        private void HandleNewClaimsToken(PostAuthenticationResponse authResponse) {
            if (authResponse.PasswordWarning == null) {
                _userActionLifeCycleLogic.RemoveRequests(typeof(PasswordExpirationAction));
            } else {
                _userActionLifeCycleLogic.Consume(new PasswordWarningConsumable(authResponse.PasswordWarning.Message,
                    authResponse.PasswordWarning.Expires));
            }

            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        /// <summary>
        /// Initialization needs an uninitialized API, a controller URL and a CA certificate. If any
        /// of these is missing, it waits for a later call.
        /// </summary>
        private bool ShouldInitialize() {
            return !_controllerApi.IsInitialized &&
                   _controllerUrl != null &&
                   _certificateProvider.CaCertificate != null;
        }

        /// <summary>
        /// Both claims-token predicates return false until the API is initialized and an identity
        /// provider exists, whatever the current state is.
        /// </summary>
        private bool ShouldRefreshClaimsToken() {
            if (!_controllerApi.IsInitialized || _identityProvider == null) {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken() {
            if (!_controllerApi.IsInitialized || _identityProvider == null) {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        /// <summary>
        /// An entitlement update also requires the claims token to be currently Valid, not just
        /// unexpired.
        /// </summary>
        private bool ShouldUpdateEntitlementToken() {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid) {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        /// <summary>
        /// True while the user is renewing the token or answering MFA. During either, background
        /// certificate work is held back.
        /// </summary>
        private bool TokenRenewalOngoingOrWaitingForMfa() {
            return _tokenUpdateStatus == TokenUpdateStatus.TokenRenewalOngoing ||
                   _tokenUpdateStatus == TokenUpdateStatus.WaitingForMfa;
        }

        /// <summary>
        /// A VPN certificate is requested when none exists or one is forced. It also needs a claims
        /// token that exists and is not Expired, and no renewal or MFA in progress. For example, a
        /// missing VPN certificate with a Valid token while the state is WaitingForMfa returns
        /// false.
        /// </summary>
        private bool ShouldUpdateVpnCertificate() {
            return _controllerApi.IsInitialized &&
                   (_certificateProvider.VpnCertificate == null ||
                    _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
                   _tokenProvider.ClaimsToken != null &&
                   _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
                   !TokenRenewalOngoingOrWaitingForMfa();
        }

        /// <summary>
        /// Returns the re-arm flag only after initialization and once a claims token exists.
        /// </summary>
        private bool ShouldCheckNextCaCertificate() {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null) {
                return false;
            }

            return _checkNextCaCertificate;
        }

        /// <summary>
        /// Device claims updates are skipped while the site is suspended or the claims token is
        /// Expired, even if the timer has run out.
        /// </summary>
        private bool ShouldUpdateDeviceClaims(Time time) {
            return !_siteStatusProvider.Suspended &&
                   _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
                   _updateDeviceClaimsRetryTimer.HasTimedOut(time);
        }

        public void ResetDeviceClaimUpdateTimer() {
            _updateDeviceClaimsRetryTimer.Reset();
        }

        /// <summary>
        /// Marks the renewal as ongoing before queuing it. The consumable's callback sets the state
        /// back to UpdateClaimsToken so the new token can be fetched.
        /// </summary>
        private void InitiateTokenRenewal() {
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            _userActionLifeCycleLogic.Consume(
                new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
        }
    }
}
