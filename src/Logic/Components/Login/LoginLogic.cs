using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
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
    private const int AutoLoginRetrySeconds = 5;

    private readonly LoginData _loginData;
    private readonly Profile _profile;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly IActionCenter _actionCenter;
    private readonly AppSettings _appSettings;
    private readonly ISecureStorage _secureStorage;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly bool _shouldAutoLogin;
    private readonly RetryTimer _setupRetryTimer = new RetryTimerIncreasing(2, 30, RetryTimer.Behavior.Inactive);
    private readonly RetryTimer _autoLoginRetryTimer = new(AutoLoginRetrySeconds, RetryTimer.Behavior.Inactive);
    private LoginState _state = LoginState.Setup;
    private ILoginHandler? _handler;
    private Task<LoginHandlerResult>? _pending;
    private DisplayMessageAction? _setupError;
    private ErrorMessage? _logoutErrorMessage;
    private bool _autoLoginRetrying;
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
        _actionCenter.OnAutoLoginCancelled += HandleAutoLoginCancelled;
    }

    /// <summary>
    /// True once signed in.
    /// </summary>
    public bool Process(ErrorMessage? logoutErrorMessage, bool removeCredentialsOnLogout, Time currentTime)
    {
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

        if (_pending is not { IsCompleted: true })
        {
            return false;
        }

        var result = _pending.Result;
        _pending = null;
        switch (result.LoginState)
        {
            case LoginState.NeedsProcessing:
                _pending = _handler!.ProcessAsync();
                return false;
            case LoginState.LoggingIn:
                Log.Info($"Signed in at {_profile.ToLogString()}.");
                _handler!.Dispose();
                _handler = null;
                return true;
            case LoginState.Login:
                StartLogin(false, currentTime, result.ErrorMessage);
                return false;
            case LoginState.OnBoardingOtp:
                throw new NotImplementedException("On-boarding with an OTP is not supported yet.");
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
        if (!_setupRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        _setupRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
        try
        {
            _controllerLoginApi.InitializeController(_loginData.ControllerUrl, _profile.CaFingerprint, _profile.IdentityProviderName, null,
                out var identityProvider, out var newCertificate, out _);
            if (!string.IsNullOrEmpty(newCertificate))
            {
                _secureStorage.StoreCaCertificate(_loginData.ControllerUrl.Url.Host, newCertificate);
            }

            _setupRetryTimer.Reset();
            RemoveSetupError();
            _loginData.IdentityProvider = identityProvider;
            _profile.IdentityProvider = identityProvider;
            _state = LoginState.Login;
            StartLogin(_shouldAutoLogin && !_autoLoginCancelled, currentTime);
        }
        catch (IOErrorMessageException e)
        {
            ShowSetupError(e.ErrorMessage);
        }
        catch (IOException e)
        {
            Log.Debug($"Controller of {_profile.ToLogString()} not reachable: {e.Message}");
            ShowSetupError(new ErrorMessage(DisplayMessages.ControllerConnectionError));
        }
        catch (Exception e) when (e is ErrorMessageException or CertificateInvalidException)
        {
            // Nothing changes by waiting, so the next try waits for the user. A certificate refused
            // after the CA checks, as by the identity-provider lookup, is shown as they are.
            ShowSetupError((e as ErrorMessageException)?.ErrorMessage ?? new ErrorMessage(DisplayMessages.InvalidCertificateError));
            _setupRetryTimer.TimeoutBehavior = RetryTimer.Behavior.ForceNeverTimeout;
        }
    }

    private void StartLogin(bool autoLogin, Time currentTime, ErrorMessage? errorMessage = null)
    {
        _handler?.Dispose();
        _handler = CreateHandler();
        _autoLoginRetrying = false;
        if (autoLogin)
        {
            try
            {
                if (_handler.AutoLogin(out var result, true))
                {
                    _pending = Task.FromResult(result);
                    return;
                }

                errorMessage = result?.ErrorMessage ?? errorMessage;
            }
            catch (IOErrorMessageException e)
            {
                Log.Info($"Auto sign-in failed, trying again in {AutoLoginRetrySeconds} s: {e.Message}");
                _autoLoginRetrying = true;
                _autoLoginRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                return;
            }
        }

        _pending = _handler.StartAsync(errorMessage, _logoutErrorMessage);
        _logoutErrorMessage = null;
    }

    private ILoginHandler CreateHandler()
    {
        return _loginData.IdentityProvider switch
        {
            CredentialProvider => new CredentialsLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings, _secureStorage, _profile),
            SamlProvider saml => new ConnectSamlLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings, _providerHandlerFactory, saml),
            OidcProvider oidc => new ConnectOidcLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings, _secureStorage, _providerHandlerFactory, oidc),
            _ => throw new NotImplementedException($"Sign-in with {_loginData.IdentityProvider} is not supported yet.")
        };
    }

    private void HandleAutoLoginCancelled()
    {
        _autoLoginCancelled = true;
        if (_autoLoginRetrying)
        {
            Log.Info("Auto sign-in cancelled.");
            StartLogin(false, Time.GetTimeInSecondsSinceStart());
        }
    }

    private void ShowSetupError(ErrorMessage errorMessage)
    {
        Log.Warn($"Setting up {_profile.ToLogString()} failed: {errorMessage.Message}");
        if (_setupError == null)
        {
            _setupError = new DisplayMessageAction("profile-error-" + _profile.Id, errorMessage.Message, null);
            _setupError.OnUserInput += RetrySetup;
        }

        _setupError.Message = errorMessage.Message;
        _actionCenter.RequestNewInput(_setupError);
    }

    private void RetrySetup()
    {
        RemoveSetupError();
        _setupRetryTimer.Reset();
    }

    private void RemoveSetupError()
    {
        if (_setupError == null)
        {
            return;
        }

        _setupError.OnUserInput -= RetrySetup;
        _actionCenter.RemoveRequest(_setupError);
        _setupError = null;
    }

    public void Dispose()
    {
        _actionCenter.OnAutoLoginCancelled -= HandleAutoLoginCancelled;
        RemoveSetupError();
        _handler?.Dispose();
        _handler = null;
    }
}
