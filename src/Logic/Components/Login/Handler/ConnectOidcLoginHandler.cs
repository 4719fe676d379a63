/*
 * Drives an OIDC sign-in for one provider as a login step. It preloads a stored refresh token and
 * fetches provider details from the Controller when no tokens are held. It then either logs in
 * with existing tokens or starts an external flow through a ProviderHandler made by the factory.
 * Each user submission arrives as another HandleInput call, and the fields _providerHandler,
 * _tryProviderLogin, _switchUser and _blockRetry carry state between those calls to decide whether
 * to retry the pending flow, start a new one or give up. When the external flow reports back,
 * HandleHandlerInput completes the step with NeedsProcessing, so HandleInput can run again and
 * validate the tokens it now holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        private readonly ISecureStorage storage;
        private readonly ProviderHandlerFactory handlerFactory;
        private readonly OidcProvider provider;

        /// <summary>
        /// Holds the external flow that is currently running. It is non-null from RenewToken until
        /// cleanup, and that is what lets a later submission call Retry instead of starting a new
        /// flow.
        /// </summary>
        private ProviderHandler? _providerHandler;
        /// <summary>
        /// Set by HandleHandlerInput when the external flow reports back. On the next HandleInput,
        /// a failed ValidateLogin is then treated as final instead of starting another flow.
        /// </summary>
        private bool _tryProviderLogin;
        /// <summary>
        /// Keeps a switch-user request after the action's flag has been reset, so later RenewToken
        /// and Retry calls still receive it.
        /// </summary>
        private bool _switchUser;
        /// <summary>
        /// True while RenewToken runs and for about one second afterwards, which keeps submissions
        /// in that window out of the Retry branch.
        /// </summary>
        private bool _blockRetry;

        public ConnectOidcLoginHandler(IActionCenter actionCenter, ControllerLoginApi controllerLoginApi, LoginData loginData,
            AppSettings appSettings, ISecureStorage storage, ProviderHandlerFactory handlerFactory, OidcProvider provider)
            : base(actionCenter, controllerLoginApi, loginData, appSettings)
        {
            this.storage = storage;
            this.handlerFactory = handlerFactory;
            this.provider = provider;
        }

        protected override void HandleCancel(ExternalLoginAction action)
        {
            // Cancelling only abandons a flow that is still pending. Once the flow has reported
            // back (_tryProviderLogin), a cancel is ignored so the follow-up validation can still
            // run.
            if (_tryProviderLogin is false && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(ExternalLoginAction action)
        {
            try
            {
                // A missing stored token yields null here, which leaves Username and RefreshToken
                // null. A malformed one throws FormatException, and then Provider is not set
                // either.
                var refreshToken = OidcRefreshToken.CreateFromJson(storage.FetchOidcRefreshToken(provider.Name));
                action.Username = refreshToken?.Username;
                action.Provider = provider.Name;
                provider.RefreshToken = refreshToken?.RefreshToken;
            }
            catch (FormatException)
            {
                Log.Warn("Stored RefreshToken not properly formatted.");
            }
        }

        protected override void CleanUp(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Auto-login needs both the caller's permission and the AutoSaml setting; the SAML
            // handler checks the same setting.
            return allowAutoLogin && AppSettings.AutoSaml;
        }

        /// <summary>
        /// ProcessAsync in the base class still sets action.ErrorMessage to null before it calls
        /// this. The empty override only skips any further clearing.
        /// </summary>
        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
            // Don't remove error messages
        }

        /// <summary>
        /// Marks the action as auto-login and requests input with authenticating set. While
        /// AutoLoginOngoing is true, RequestNewInput passes on only that kind of request. Callers
        /// rethrow afterwards.
        /// </summary>
        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
        {
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
        }

        protected override void HandleInput(ExternalLoginAction action)
        {
            try
            {
                // Provider details are only needed to start an external flow, so they are fetched
                // just when no tokens are held.
                if (provider.HasTokens is false)
                {
                    var details = FetchProviderDetails();
                    provider.UpdateDetails(details);
                }
            }
            catch (IOErrorMessageException e)
            {
                // Outside auto-login the error is kept and processing continues. ValidateLogin
                // then fails for lack of tokens, and the error check further down shows the error
                // to the user.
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
                Log.Warn(
                    $"Failed to connect to Controller to download additional provider details: '{e.Message}'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                // During auto-login the IOException is rewrapped as IOErrorMessageException, so
                // callers see the same retryable type as in the catch above.
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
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

            // A switch-user request drops the remembered account, both in memory and in secure
            // storage. The action flag is reset so the request applies once, while _switchUser
            // keeps it for the flow.
            if (action.SwitchUser)
            {
                provider.RefreshToken = null;
                action.Username = null;
                storage.RemoveOidcRefreshToken(provider.Name);
                _switchUser = action.SwitchUser;
                action.SwitchUser = false;
            }

            // A second submission while a flow is pending, has not reported back and is not inside
            // the block window re-requests input. It then asks the existing handler to retry
            // instead of creating a new one.
            if (_blockRetry is false && _providerHandler is not null && action.LoginInProgress &&
                _tryProviderLogin is false)
            {
                RequestNewInput(action);
                try
                {
                    // The cast relies on the factory returning an OidcHandler for an OidcProvider;
                    // any other type throws InvalidCastException.
                    var handler = (OidcHandler)_providerHandler;
                    handler.Retry(_switchUser, action.LiveAppInstance);
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"OIDC retry failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    RequestNewInput(action);
                }
            }
            else
            {
                Log.Debug($"providerHandler is null: {_providerHandler is null}");
                // ValidateLogin is evaluated first, so every pass through this branch tries a
                // login whenever tokens are present, even while a handler exists. Example: during
                // the one-second block a submission with tokens logs in here, and without tokens
                // it does nothing.
                if (ValidateLogin(action) is false && _tryProviderLogin is false && _providerHandler is null)
                {
                    // An existing error stops here and is shown to the user. If the action itself
                    // is flagged as auto-login, a new flow is started despite the error.
                    if (action.ErrorMessage.HasError() && action.AutoLoginOngoing is false)
                    {
                        RequestNewInput(action);
                    }
                    else
                    {
                        action.LoginInProgress = true;
                        _providerHandler = handlerFactory.CreateProviderHandler(provider);
                        try
                        {
                            // Raised before RenewToken so that submissions arriving while it runs
                            // cannot reach the Retry branch.
                            _blockRetry = true;
                            // HandleHandlerInput is passed as the callback for a later report. A
                            // true result means tokens were obtained without waiting, so they are
                            // validated at once.
                            var loginCompleted = _providerHandler.RenewToken(() => HandleHandlerInput(action),
                                action.LiveAppInstance, _switchUser, AutoLoginOngoing);

                            if (loginCompleted is true)
                            {
                                _blockRetry = false;
                                CleanProviderHandler();
                                // A successful ValidateLogin has already called Finish, so nothing
                                // more is requested.
                                if (ValidateLogin(action))
                                {
                                    return;
                                }

                                action.LoginInProgress = false;
                            }
                            // The flag is cleared on the thread pool one second later rather than
                            // at once, so a submission that closely follows RenewToken still
                            // avoids Retry.
                            Task.Delay(1000).ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);
                            // Without a refresh token there is no remembered account to show.
                            if (string.IsNullOrEmpty(provider.RefreshToken))
                            {
                                action.Username = null;
                            }
                        }
                        catch (IOErrorMessageException e)
                        {
                            Log.Warn($"OIDC login failed '{e.Message}'");
                            action.ErrorMessage = e.ErrorMessage;
                            // During auto-login the handler is kept, the action is flagged and the
                            // exception is rethrown. Otherwise the flow is abandoned and the user
                            // is asked again.
                            if (AutoLoginOngoing)
                            {
                                HandleExceptionsThatCanBeRetried(action);
                                throw;
                            }

                            action.LoginInProgress = false;
                            action.Username = null;
                            CleanProviderHandler();
                        }
                        catch (ErrorMessageException e)
                        {
                            Log.Warn($"OIDC login failed '{e.Message}'");
                            action.ErrorMessage = e.ErrorMessage;
                            action.LoginInProgress = false;
                            action.Username = null;
                            CleanProviderHandler();
                        }

                        // Reached after a flow has been started, completed or has failed. During
                        // auto-login this request is suppressed because it is not marked
                        // authenticating.
                        RequestNewInput(action);
                    }
                }
                else if (_tryProviderLogin is true)
                {
                    // The flow reported back but ValidateLogin still failed. The attempt ends, a
                    // generic error is supplied if none is set, and the provider's token is
                    // discarded before new input is requested.
                    action.LoginInProgress = false;
                    action.Username = null;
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
        }

        /// <summary>
        /// The callback run when the external flow reports back. It drops the handler and completes
        /// the step with NeedsProcessing, so ProcessAsync can call HandleInput with
        /// _tryProviderLogin set.
        /// </summary>
        private void HandleHandlerInput(ExternalLoginAction action)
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
            // Without tokens no login is attempted, and returning false lets HandleInput start an
            // external flow.
            if (provider.HasTokens is false)
            {
                Log.Debug("OIDC tokens missing, don't try logging in yet.");
                return false;
            }

            try
            {
                Login();
                Finish(LoginState.LoggingIn);

                return true;
            }
            catch (OnBoardingOtpException e)
            {
                // If the Controller supplies a username that the provider lacks, it is stored on
                // the provider and the whole validation runs again with it. Otherwise the OTP seed
                // is prepared and the step ends in OnBoardingOtp.
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                try
                {
                    if (string.IsNullOrEmpty(e.Username) is false && string.IsNullOrEmpty(provider.Username))
                    {
                        Log.Info(
                            "Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                        provider.Username = e.Username;
                        return ValidateLogin(action);
                    }

                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);

                    return true;
                }
                catch (ErrorMessageException e2)
                {
                    action.ErrorMessage = e2.ErrorMessage;
                }
            }
            catch (IOErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                // The failure is rethrown for retry only during auto-login; otherwise HandleInput
                // is left to show it.
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
            }

            return false;
        }
    }
}
