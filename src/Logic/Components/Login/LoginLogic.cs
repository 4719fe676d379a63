/*
 * Drives a profile's sign-in as a state machine that is polled through Process. In Setup it
 * contacts the Controller on an increasing retry timer, stores any new CA certificate, learns the
 * identity provider, and then either signs in automatically or opens the form of the handler for
 * that provider type. Each handler step, and each check of the on-boarding OTP, hands back a task
 * in _pending that is acted on only once it completes. The result leads to another step, a fresh
 * form, the OTP action, a finished sign-in, or a return to Setup. Setup errors and the OTP prompt
 * are action-center requests that are removed when no longer needed and on Dispose.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Signs a profile in. Setup checks the Controller against the profile link and learns the kind of
/// identity provider; then the login step of that kind shows its form (or signs in by itself) until
/// the tokens are there. A setup failure is shown as a message; answering it tries again, as does a
/// failed connection after a growing delay.
/// </summary>
public class LoginLogic : IDisposable
{
    /// <summary>
    /// Fixed wait between auto sign-in attempts after an I/O failure; the log message shows it in
    /// seconds.
    /// </summary>
    private const int AutoLoginRetrySeconds = 5;

    private readonly LoginData _loginData;
    private readonly Profile _profile;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly IActionCenter _actionCenter;
    private readonly AppSettings _appSettings;
    private readonly ISecureStorage _secureStorage;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly bool _shouldAutoLogin;
    /// <summary>
    /// Paces Controller setup attempts: ProcessSetup restarts it before each try and resets it on
    /// success, and answering the setup error resets it as well.
    /// </summary>
    private readonly RetryTimer _setupRetryTimer = new RetryTimerIncreasing(2, 30, RetryTimer.Behavior.Inactive);
    private readonly RetryTimer _autoLoginRetryTimer = new(AutoLoginRetrySeconds, RetryTimer.Behavior.Inactive);
    /// <summary>
    /// Starts in Setup, so the first Process contacts the Controller.
    /// </summary>
    private LoginState _state = LoginState.Setup;
    private ILoginHandler? _handler;
    /// <summary>
    /// The task of the current handler step or OTP check; Process leaves it alone until it
    /// completes.
    /// </summary>
    private Task<LoginHandlerResult>? _pending;
    private DisplayMessageAction? _setupError;
    private OnBoardingOtpAction? _onBoardingOtp;
    private ErrorMessage? _logoutErrorMessage;
    /// <summary>
    /// While set, Process only waits for _autoLoginRetryTimer and then tries auto sign-in again.
    /// </summary>
    private bool _autoLoginRetrying;
    /// <summary>
    /// Once set by the action center, every later setup opens the manual form instead of auto
    /// sign-in.
    /// </summary>
    private bool _autoLoginCancelled;

    public LoginLogic(LoginData loginData, Profile profile, ControllerLoginApi controllerLoginApi, IActionCenter actionCenter,
        AppSettings appSettings, ISecureStorage secureStorage, ProviderHandlerFactory providerHandlerFactory, bool shouldAutoLogin)
    {
        _loginData = loginData;
        _profile = profile;
        _controllerLoginApi = controllerLoginApi;
        _actionCenter = actionCenter;
        _appSettings = appSettings;
        _secureStorage = secureStorage;
        _providerHandlerFactory = providerHandlerFactory;
        _shouldAutoLogin = shouldAutoLogin;
        // Unsubscribed in Dispose.
        _actionCenter.OnAutoLoginCancelled += HandleAutoLoginCancelled;
    }

    /// <summary>
    /// True once signed in.
    /// </summary>
    public bool Process(ErrorMessage? logoutErrorMessage, bool removeCredentialsOnLogout, Time currentTime)
    {
        // A new logout message replaces the kept one, and null keeps the previous one until
        // StartLogin shows it.
        _logoutErrorMessage = logoutErrorMessage ?? _logoutErrorMessage;
        if (_state == LoginState.Setup)
        {
            ProcessSetup(currentTime);
            return false;
        }

        if (_autoLoginRetrying)
        {
            if (_autoLoginRetryTimer.HasTimedOut(currentTime))
            {
                StartLogin(true, currentTime);
            }

            return false;
        }

        // Nothing started or still running: nothing to do on this call.
        if (_pending is not { IsCompleted: true })
        {
            return false;
        }

        // Reading Result does not block here because the task has completed.
        var result = _pending.Result;
        _pending = null;
        // The OTP action is removed as soon as the sign-in moves to any other state, including
        // success.
        if (result.LoginState != LoginState.OnBoardingOtp)
        {
            RemoveOnBoardingOtp();
        }

        switch (result.LoginState)
        {
            case LoginState.NeedsProcessing:
                // The handler asked for another step, whose result is picked up on later calls.
                _pending = _handler!.ProcessAsync();
                return false;
            case LoginState.LoggingIn:
                Log.Info($"Signed in at {_profile.ToLogString()}.");
                // The handler is no longer needed once signed in.
                _handler!.Dispose();
                _handler = null;
                return true;
            case LoginState.Login:
                // Any error from the step is shown on a new manual form, never through auto
                // sign-in.
                StartLogin(false, currentTime, result.ErrorMessage);
                return false;
            case LoginState.OnBoardingOtp:
                ShowOnBoardingOtp(result.ErrorMessage);
                return false;
            // Any other state drops the handler and goes back to Setup with a reset timer, so the
            // Controller is contacted again.
            default:
                _handler?.Dispose();
                _handler = null;
                _state = LoginState.Setup;
                _setupRetryTimer.Reset();
                return false;
        }
    }

    private void ProcessSetup(Time currentTime)
    {
        // Waits until the setup timer fires; after a refusal it waits for RetrySetup.
        if (!_setupRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        // The next try is scheduled before the call, so a failure below leaves the timer counting
        // toward another attempt.
        _setupRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
        try
        {
            // Checks the Controller against the profile's CA fingerprint and identity provider
            // name, giving back the provider and any new CA certificate.
            _controllerLoginApi.InitializeController(_loginData.ControllerUrl, _profile.CaFingerprint, _profile.IdentityProviderName, null,
                out var identityProvider, out var newCertificate, out _);
            if (!string.IsNullOrEmpty(newCertificate))
            {
                // The new certificate is stored under the Controller's host name.
                _secureStorage.StoreCaCertificate(_loginData.ControllerUrl.Url.Host, newCertificate);
            }

            _setupRetryTimer.Reset();
            RemoveSetupError();
            _loginData.IdentityProvider = identityProvider;
            _profile.IdentityProvider = identityProvider;
            _state = LoginState.Login;
            // Auto sign-in runs only when the caller allows it and the user has not cancelled it.
            StartLogin(_shouldAutoLogin && !_autoLoginCancelled, currentTime);
        }
        catch (IOErrorMessageException e)
        {
            // Caught before the clause below, so I/O errors with a message keep retrying on the
            // timer.
            ShowSetupError(e.ErrorMessage);
        }
        catch (IOException e)
        {
            // Plain I/O errors show a generic connection message, and the details go only to the
            // debug log.
            Log.Debug($"Controller of {_profile.ToLogString()} not reachable: {e.Message}");
            ShowSetupError(new ErrorMessage(DisplayMessages.ControllerConnectionError));
        }
        catch (Exception e) when (e is ErrorMessageException or CertificateInvalidException)
        {
            // Nothing changes by waiting, so the next try waits for the user. A certificate refused
            // after the CA checks, as by the identity-provider lookup, is shown as they are.
            ShowSetupError((e as ErrorMessageException)?.ErrorMessage ?? new ErrorMessage(DisplayMessages.InvalidCertificateError));
            // Setup now waits until the user answers the message, which calls RetrySetup.
            _setupRetryTimer.TimeoutBehavior = RetryTimer.Behavior.ForceNeverTimeout;
        }
    }

    private void StartLogin(bool autoLogin, Time currentTime, ErrorMessage? errorMessage = null)
    {
        // Each start disposes the old handler and creates a new one, so no form state carries
        // over.
        _handler?.Dispose();
        _handler = CreateHandler();
        _autoLoginRetrying = false;
        if (autoLogin)
        {
            try
            {
                // True means the handler finished without a form; the result is wrapped in a
                // completed task so Process handles it on its next call.
                if (_handler.AutoLogin(out var result, true))
                {
                    _pending = Task.FromResult(result);
                    return;
                }

                // Otherwise an error from the attempt, if any, replaces the given one on the form
                // shown below.
                errorMessage = result?.ErrorMessage ?? errorMessage;
            }
            catch (IOErrorMessageException e)
            {
                // No task is pending now; Process tries again once the 5 s timer fires, unless the
                // user cancels auto sign-in first.
                Log.Info($"Auto sign-in failed, trying again in {AutoLoginRetrySeconds} s: {e.Message}");
                _autoLoginRetrying = true;
                _autoLoginRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                return;
            }
        }

        _pending = _handler.StartAsync(errorMessage, _logoutErrorMessage);
        // The logout message is shown once, on the first manual form after it arrives.
        _logoutErrorMessage = null;
    }

    private ILoginHandler CreateHandler()
    {
        // Any provider other than credentials, SAML or OIDC gets the certificate handler.
        return _loginData.IdentityProvider switch
        {
            CredentialProvider => new CredentialsLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings, _secureStorage, _profile),
            SamlProvider saml => new ConnectSamlLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings, _providerHandlerFactory, saml),
            OidcProvider oidc => new ConnectOidcLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings, _secureStorage, _providerHandlerFactory, oidc),
            _ => new CertificateLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings)
        };
    }

    private void HandleAutoLoginCancelled()
    {
        _autoLoginCancelled = true;
        // A waiting retry is dropped at once in favour of the manual form; otherwise the flag only
        // affects later setups.
        if (_autoLoginRetrying)
        {
            Log.Info("Auto sign-in cancelled.");
            StartLogin(false, Time.GetTimeInSecondsSinceStart());
        }
    }

    private void ShowSetupError(ErrorMessage errorMessage)
    {
        Log.Warn($"Setting up {_profile.ToLogString()} failed: {errorMessage.Message}");
        // One action per profile is reused, and later errors only update its text.
        if (_setupError == null)
        {
            // The id is built from the profile id, as profile-error-7 for profile 7.
            _setupError = new DisplayMessageAction("profile-error-" + _profile.Id, errorMessage.Message, null);
            _setupError.OnUserInput += RetrySetup;
        }

        _setupError.Message = errorMessage.Message;
        // The action is requested again after each update so the new text is shown.
        _actionCenter.RequestNewInput(_setupError);
    }

    private void RetrySetup()
    {
        // Answering the message removes it and resets the timer, so a later Process tries setup
        // again.
        RemoveSetupError();
        _setupRetryTimer.Reset();
    }

    private void RemoveSetupError()
    {
        if (_setupError == null)
        {
            return;
        }

        // The handler is unsubscribed before removal, so late input cannot call RetrySetup.
        _setupError.OnUserInput -= RetrySetup;
        _actionCenter.RemoveRequest(_setupError);
        _setupError = null;
    }

    /// <summary>
    /// The second factor the Controller asks for at sign-in, set up from the on-boarding seed. Each
    /// answer is checked away from the logic thread: a refused one shows its error on the open
    /// action, a valid one finishes the sign-in, and an expired first step starts it again.
    /// </summary>
    private void ShowOnBoardingOtp(ErrorMessage? errorMessage)
    {
        // The action is created once and reused while the OTP step repeats.
        if (_onBoardingOtp == null)
        {
            _onBoardingOtp = new OnBoardingOtpAction { Message = _loginData.OnBoardingOtpMessage };
            _onBoardingOtp.OnUserInput += ValidateOnBoardingOtp;
        }

        // A refused RADIUS answer brings a new challenge.
        switch (_loginData.OnBoardingOtpSeed)
        {
            // Each seed type fills in only its own fields on the action.
            case SecretOtp secret:
                (_onBoardingOtp.Secret, _onBoardingOtp.Barcode, _onBoardingOtp.OtpAuthUrl, _onBoardingOtp.InputType) =
                    (secret.Secret, secret.Barcode, secret.OtpAuthUrl, secret.InputType);
                break;
            case RadiusChallenge radius:
                (_onBoardingOtp.Message, _onBoardingOtp.InputType) = (radius.ResponseMessage, radius.InputType);
                break;
            case PushOtp:
                _onBoardingOtp.Push = true;
                break;
            case FIDO2Otp:
                _onBoardingOtp.FIDO2 = true;
                break;
            case NoSeed noSeed:
                _onBoardingOtp.InputType = noSeed.InputType;
                break;
        }

        (_onBoardingOtp.ErrorMessage, _onBoardingOtp.Authenticating, _onBoardingOtp.WaitingPush) = (errorMessage, false, false);
        // Errors, the busy state and the push wait are cleared or set on every showing, then the
        // action is requested again.
        _actionCenter.RequestNewInput(_onBoardingOtp);
    }

    private void ValidateOnBoardingOtp()
    {
        var action = _onBoardingOtp!;
        // FIDO2 sends its PIN in place of the code.
        var otp = action.FIDO2 ? action.Fido2Pin : action.Otp;
        // A push shows as waiting until the check returns.
        action.WaitingPush = action.Push;
        // The check runs on the thread pool, and its result becomes _pending, which Process
        // handles like a handler step.
        _pending = Task.Run(() =>
        {
            try
            {
                // An answer whose action has gone, as after cancelLogin, is discarded.
                _controllerLoginApi.LoginWithOnBoardingOtp(_loginData, otp, () => _onBoardingOtp != action);
                return new LoginHandlerResult(LoginState.LoggingIn);
            }
            catch (OnBoardingLoginException e)
            {
                // A refused on-boarding login goes back to a fresh form with the error.
                return new LoginHandlerResult(LoginState.Login, new ErrorMessage(e.Message));
            }
            catch (RadiusReinitializeException e)
            {
                // A fresh seed is fetched before the action is shown again, and ShowOnBoardingOtp
                // then copies the new challenge onto it.
                _loginData.OnBoardingOtpSeed = _controllerLoginApi.InitializeOnBoardingOtpSeed();
                return new LoginHandlerResult(LoginState.OnBoardingOtp, new ErrorMessage(e.Message));
            }
            catch (ErrorMessageException e)
            {
                // Other refusals keep the OTP action open with their error.
                return new LoginHandlerResult(LoginState.OnBoardingOtp, e.ErrorMessage);
            }
            catch (Exception e)
            {
                // Unexpected errors are logged in full, and the action shows only a generic error.
                Log.Error($"Sign-in with the OTP failed: {e}");
                return new LoginHandlerResult(LoginState.OnBoardingOtp, new ErrorMessage(DisplayMessages.InternalError));
            }
        });
    }

    private void RemoveOnBoardingOtp()
    {
        if (_onBoardingOtp != null)
        {
            // The handler is unsubscribed before removal, so a late answer cannot start a new
            // check.
            _onBoardingOtp.OnUserInput -= ValidateOnBoardingOtp;
            _actionCenter.RemoveRequest(_onBoardingOtp);
            _onBoardingOtp = null;
        }
    }

    public void Dispose()
    {
        // Unsubscribes from the action center, removes both actions and disposes the current
        // handler.
        _actionCenter.OnAutoLoginCancelled -= HandleAutoLoginCancelled;
        RemoveSetupError();
        RemoveOnBoardingOtp();
        _handler?.Dispose();
        _handler = null;
    }
}
