/*
 * Drives a SAML sign-in for one provider as a login step, in the same shape as the OIDC handler
 * but without stored refresh tokens, switch-user handling or a retry block. When the provider has
 * no token, it fetches the redirect URL from the Controller. It then retries a pending external
 * flow, validates the current token, or starts a new flow through a ProviderHandler from the
 * factory. The _providerHandler and _tryProviderLogin fields carry state between HandleInput
 * calls. HandleSamlHandlerInput, the flow's callback, completes the step with NeedsProcessing so
 * that HandleInput runs again and validates what the flow returned.
 */
using System;
using System.IO;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        private readonly ProviderHandlerFactory handlerFactory;
        private readonly SamlProvider provider;

        /// <summary>
        /// Non-null while an external flow started by RenewToken is pending. A later submission
        /// then calls Retry instead of starting a new flow.
        /// </summary>
        private ProviderHandler? _providerHandler;
        /// <summary>
        /// Set by HandleSamlHandlerInput when the flow reports back. A failed validation on the
        /// next pass is then treated as final.
        /// </summary>
        private bool _tryProviderLogin;

        public ConnectSamlLoginHandler(IActionCenter actionCenter, ControllerLoginApi controllerLoginApi, LoginData loginData,
            AppSettings appSettings, ProviderHandlerFactory handlerFactory, SamlProvider provider)
            : base(actionCenter, controllerLoginApi, loginData, appSettings)
        {
            this.handlerFactory = handlerFactory;
            this.provider = provider;
        }

        protected override void HandleCancel(ExternalLoginAction action)
        {
            // Cancelling only abandons a pending flow. After the flow has reported back, the
            // cancel is ignored so its result can still be validated.
            if (_tryProviderLogin is false && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(ExternalLoginAction action)
        {
            // Only the provider name is preset; no stored token is loaded here.
            action.Provider = provider.Name;
        }

        protected override void CleanUp(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Auto-login requires both the caller's permission and the AutoSaml setting.
            return allowAutoLogin && AppSettings.AutoSaml;
        }

        /// <summary>
        /// The base ProcessAsync still sets action.ErrorMessage to null before this hook runs. The
        /// empty override skips only extra clearing.
        /// </summary>
        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
            // Don't remove error messages
        }

        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
        {
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
        }

        protected override void HandleInput(ExternalLoginAction action)
        {
            try
            {
                // Provider details are fetched only while no token is held, and only their
                // RedirectUrl is kept.
                if (string.IsNullOrEmpty(provider.Token))
                {
                    ProviderNameObject details = FetchProviderDetails();
                    provider.RedirectUrl = details.RedirectUrl;
                }
            }
            catch (IOErrorMessageException e)
            {
                // Outside auto-login, processing continues with the error set, and the error check
                // further down shows it.
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                RequestNewInput(action);
                return;
            }
            catch (IOException e)
            {
                Log.Warn($"Failed to connect to Controller to download additional provider details: '{e.Message}'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                // During auto-login the IOException is rewrapped and thrown without flagging the
                // action, unlike the other auto-login rethrows here.
                if (AutoLoginOngoing)
                {
                    throw new IOErrorMessageException(action.ErrorMessage.Message);
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to download additional provider details: '{e.Message}'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                RequestNewInput(action);
                return;
            }

            // A submission while a flow is pending and has not reported back re-requests input and
            // retries that flow with the current provider.
            if (_providerHandler is not null && action.LoginInProgress && _tryProviderLogin is false)
            {
                RequestNewInput(action);
                try
                {
                    // The cast depends on the factory returning a SamlHandler for a SamlProvider;
                    // any other type throws InvalidCastException.
                    SamlHandler handler = (SamlHandler)_providerHandler;
                    handler.Retry(provider, action.LiveAppInstance);
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"SAML retry failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    RequestNewInput(action);
                }
            }
            else if (_providerHandler is null && ValidateLogin(action) is false && _tryProviderLogin is false)
            {
                // Short-circuiting means ValidateLogin runs only when no flow is pending. An error
                // left by it or by the detail fetch is shown instead of starting a flow. Example:
                // HttpSeeOtherException sets no error, so a new flow starts.
                if (action.ErrorMessage.HasError())
                {
                    RequestNewInput(action);
                }
                else
                {
                    action.LoginInProgress = true;
                    _providerHandler = handlerFactory.CreateProviderHandler(provider);
                    try
                    {
                        // The return value is ignored, so success is only noticed when
                        // HandleSamlHandlerInput runs; switch-user is always passed as false.
                        _providerHandler.RenewToken(() => HandleSamlHandlerInput(action),
                            action.LiveAppInstance, false, AutoLoginOngoing);
                    }
                    catch (IOErrorMessageException e)
                    {
                        Log.Warn($"SAML login failed '{e.Message}'");
                        action.ErrorMessage = e.ErrorMessage;
                        // During auto-login the handler is kept, the action is flagged and the
                        // exception is rethrown. Otherwise the flow is abandoned.
                        if (AutoLoginOngoing)
                        {
                            action.AutoLoginOngoing = true;
                            RequestNewInput(action, true);
                            throw;
                        }

                        action.LoginInProgress = false;
                        CleanProviderHandler();
                    }
                    catch (ErrorMessageException e)
                    {
                        Log.Warn($"SAML login failed '{e.Message}'");
                        action.ErrorMessage = e.ErrorMessage;
                        action.LoginInProgress = false;
                        CleanProviderHandler();
                    }

                    // Suppressed during auto-login because the request is not marked
                    // authenticating.
                    RequestNewInput(action);
                }
            }
            else if (_tryProviderLogin is true)
            {
                // The flow reported back but the login still failed. The attempt ends, a generic
                // error is supplied if none is set, and the provider's token is discarded.
                action.LoginInProgress = false;
                _tryProviderLogin = false;
                if (action.ErrorMessage.HasError() is false)
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                provider.DiscardToken();
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// The callback given to RenewToken. It drops the finished handler and completes the step
        /// with NeedsProcessing, so ProcessAsync can run HandleInput with _tryProviderLogin set.
        /// </summary>
        private void HandleSamlHandlerInput(ExternalLoginAction action)
        {
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);
            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        private bool ValidateLogin(ExternalLoginAction action)
        {
            // No token check comes first, so Login is attempted on every call.
            try
            {
                Login();
                Finish(LoginState.LoggingIn);

                return true;
            }
            catch (HttpSeeOtherException)
            {
                // A See Other response during Login counts as not logged in yet. Returning false
                // with no error set lets HandleInput start a flow.
                return false;
            }
            catch (OnBoardingOtpException ex)
            {
                // If the Controller supplies a username that the provider lacks, it is stored and
                // the validation runs again with it. Otherwise the OTP seed is prepared and the
                // step ends in OnBoardingOtp.
                LoginData.OnBoardingOtpMessage = ex.OtpMessage;
                try
                {
                    if (string.IsNullOrEmpty(ex.Username) is false && string.IsNullOrEmpty(provider.Username))
                    {
                        Log.Info(
                            "Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                        provider.Username = ex.Username;
                        return ValidateLogin(action);
                    }

                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);

                    return true;
                }
                catch (ErrorMessageException e)
                {
                    action.ErrorMessage = e.ErrorMessage;
                }
            }
            catch (IOErrorMessageException e)
            {
                // Only during auto-login is the failure flagged and rethrown. In both cases the
                // error ends up on the action.
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = e.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    RequestNewInput(action, true);
                    throw;
                }

                action.ErrorMessage = e.ErrorMessage;
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
            }

            return false;
        }
    }
}
