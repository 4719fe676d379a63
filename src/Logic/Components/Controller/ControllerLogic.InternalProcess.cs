/*
 * Runs one controller cycle on the shared fields of ControllerLogic. It connects when needed and
 * leaves if the API is not initialized. It then moves _tokenUpdateStatus from NoUpdate to the work
 * the token validities call for, and runs each due step in a fixed order within the same call. A
 * status set by an earlier step is therefore seen by the checks after it. Exceptions other than
 * the two caught around the claims token update leave the method.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller {
    public partial class ControllerLogic {
        /// <summary>
        /// One controller cycle: connect, pick the token work the validities call for, then do
        /// the claims token, the entitlement tokens, the VPN certificate, the next CA check and
        /// the scheduled device claims update, each when due.
        /// </summary>
        private void InternalProcess(Time currentTime) {
            if (ShouldInitialize()) {
                Log.Info($"Connecting to controller '{_controllerUrl}'.");
                _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
                InitializeProviderHandler();
            }

            // Nothing below can run without an initialized API, so the cycle ends here until a
            // later call finds it initialized.
            if (!_controllerApi.IsInitialized) {
                return;
            }

            // The Controller's certificate was refused for its CA: the next CA stored for it is tried.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert) {
                _controllerApi.MigrateNextCaCertificate();
            }

            // Expiration is checked against local time first, so the validities read below are
            // current.
            _tokenProvider.CheckExpiration(DateTime.Now);
            // New token work is chosen only when none is pending, in priority order: an explicit
            // refresh request, then the claims token, then the entitlement tokens. The request
            // flag is cleared so that it is acted on once.
            if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate) {
                if (_tokenProvider.ClaimsTokenRefreshRequested) {
                    _tokenProvider.ClaimsTokenRefreshRequested = false;
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                } else if (_tokenProvider.ClaimsTokenValidity is TokenValidity.Expiring or TokenValidity.Expired) {
                    UpdateOrRenewClaimsToken();
                } else if (_tokenProvider.EntitlementTokensValidity is TokenValidity.Expiring or TokenValidity.Expired) {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                }
            }

            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal) {
                InitiateTokenRenewal();
            }

            if (ShouldRefreshClaimsToken()) {
                Log.Info("Refreshing the claims token.");
                _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
                // A refreshed claims token sets the entitlement update as the next work, and the
                // entitlement check below sees it.
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }

            if (ShouldUpdateClaimsToken()) {
                try {
                    var response = _controllerApi.UpdateClaimsToken(_identityProvider);
                    _userActionLifeCycleLogic.TokenRenewalResult(response);
                    HandleNewClaimsToken(response);
                } catch (HttpPreconditionFailedException e) {
                    // Handled only when the body says an OTP is required. An unreadable body, or
                    // one without that flag, is thrown again.
                    var body = e.Body.ToObject<OnBoardingRestErrorContract>();
                    if (body?.OtpRequired != true) {
                        throw;
                    }

                    HandleLoginMfa(body);
                } catch (HttpUnauthorizedException) when (_identityProvider.RequireUiAction) {
                    // The user's answer was refused: the renewal prompt asks again, with the error.
                    Log.Warn($"Controller '{_controllerUrl}' refused the renewal of the claims token.");
                    _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(DisplayMessages.AuthenticationFailed));
                    InitiateTokenRenewal();
                }
            }

            if (ShouldUpdateEntitlementToken()) {
                var authorizationData = _controllerApi.UpdateEntitlementTokens();
                // The status is reset before the token count is checked, so a logout leaves no
                // pending token work.
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                // No tokens means no site is left. The user is logged out without being blocked,
                // and the cycle stops before the certificate, CA and device claims steps.
                if (authorizationData.Tokens.Count == 0) {
                    Log.Warn($"Controller '{_controllerUrl}' no longer entitles the user to any site.");
                    OnLogout?.Invoke(isBlocked: false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                    return;
                }
            }

            if (ShouldUpdateVpnCertificate()) {
                _controllerApi.UpdateVpnCertificate();
            }

            if (ShouldCheckNextCaCertificate()) {
                // The flag is cleared before the retrieval, so a retrieval that throws is not
                // repeated on the next cycle by this flag.
                _checkNextCaCertificate = false;
                _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
            }

            if (ShouldUpdateDeviceClaims(currentTime)) {
                _updateDeviceClaimsRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                _controllerApi.StartScheduledDeviceClaimUpdate();
                // The entitlement check has already run in this call, so the update queued here
                // happens on a later cycle, and only when no other token work is pending.
                if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate) {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                }
            }
        }
    }
}
