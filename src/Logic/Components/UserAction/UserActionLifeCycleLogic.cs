using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.SmartCard;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns what the Controller and the Gateways ask of the user into prompts in the action center,
/// and carries out the user's answers. What arrives from other threads waits for Process on the
/// logic thread. An answer that waits for the Controller (a code, a push) is checked in the
/// background, and its outcome again waits for Process. A revoked or removed session is signed out
/// through OnLogout.
/// </summary>
public class UserActionLifeCycleLogic(
    ActionCenter actionCenter,
    IRemedyActionHandler remedyActionHandler,
    IDeviceClaimsHandler deviceClaimsHandler,
    ProviderHandlerFactory providerHandlerFactory,
    LoginData loginData,
    ITokenProvider tokenProvider) : IRemedyConsumer, IDisposable
{
    private readonly ConcurrentQueue<System.Action> _work = new();
    private readonly List<Ui.UserAction> _actions = [];
    private ErrorMessage? _renewalError;
    private (DateTime SignOutTime, string Reason)? _revocation;

    public event LogoutDelegate OnLogout;

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool autoLogin) => providerHandlerFactory.CreateProviderHandler(identityProvider);

    public void Consume(IConsumable consumable) => _work.Enqueue(() => Show(consumable));

    /// <summary>
    /// Takes all the consumables of the list, which is left empty.
    /// </summary>
    public void Consume(List<IConsumable> consumables)
    {
        consumables.ForEach(Consume);
        consumables.Clear();
    }

    public void Process()
    {
        while (_work.TryDequeue(out var work))
        {
            work();
        }

        if (_revocation is { } revocation && DateTime.UtcNow >= revocation.SignOutTime)
        {
            _revocation = null;
            SignOut(revocation.Reason);
        }
    }

    public void RemoveRequests(Type actionType)
    {
        foreach (var action in _actions.Where(actionType.IsInstanceOfType).ToList())
        {
            Remove(action);
        }
    }

    /// <summary>
    /// How a renewal ended: an error is shown on the renewal prompt that asks again, anything else
    /// ends the prompt.
    /// </summary>
    public void TokenRenewalResult(object? result)
    {
        if (result is ErrorMessage error)
        {
            _renewalError = error;
            return;
        }

        RemoveRequests(typeof(RenewUserAction));
    }

    public void HandleDisplayMessage(RemedyDisplayMessage message) => _work.Enqueue(() =>
        Request(new DisplayMessageAction(message.ActionIdentifier, message.Message, message.GroupId), Remove));

    public void HandleReason(RemedyReason reason) => _work.Enqueue(() =>
        Request(new ReasonAction(reason.ActionIdentifier, reason.Properties.ClaimSuffix, reason.Message, reason.Properties.DisplayName, reason.GroupId),
            action =>
            {
                Remove(action);
                deviceClaimsHandler.AddReasonClaim(action.ClaimsSuffix, action.Reason);
            }));

    public void HandleOtp(RemedyOtp otp) => _work.Enqueue(() =>
    {
        var action = new OtpAction(otp.ActionIdentifier, otp.Message, otp.Properties, otp.GroupId, false);
        // Going back drops the answer the Controller is still checking; the action stays open.
        action.OnCancel += () =>
        {
            if (action.PushTask != null)
            {
                action.PushTask.Canceled = true;
            }
        };
        InitializeOtp(action);
        Request(action, ValidateOtp);
    });

    /// <summary>
    /// The password is asked for as the session's identity provider takes it: its password, data
    /// signed with its certificate (asking for the PIN when none is cached), or its external sign-in.
    /// </summary>
    public void HandleEnterPassword(RemedyEnterPassword enterPassword) => _work.Enqueue(() =>
    {
        var (id, message, properties, groupId) = (enterPassword.ActionIdentifier, enterPassword.Message, enterPassword.Properties, enterPassword.GroupId);
        switch (loginData.IdentityProvider)
        {
            case SamlProvider or OidcProvider:
                Request(new EnterPasswordExternalAction(id, message, properties, groupId, loginData.IdentityProvider.Name), ValidateExternalPassword);
                break;
            case CertificateProvider { SecureCertificate: { Pin: null } certificate } when SmartCardReader.Holds(certificate.Id):
                Request(new EnterPasswordCertificatePinAction(id, message, properties, groupId, pin => Sign(certificate, properties, pin)),
                    action => ValidatePassword(action, () => new EnterPasswordInfo(properties, signedData: action.CreateSignedDataFunction(action.Pin))));
                break;
            case CertificateProvider { SecureCertificate: { } certificate }:
                Request(new EnterPasswordCertificateAction(id, message, properties, groupId, () => Sign(certificate, properties, certificate.Pin)),
                    action => ValidatePassword(action, () => new EnterPasswordInfo(properties, signedData: action.CreateSignedDataFunction())));
                break;
            default:
                Request(new EnterPasswordCredentialsAction(id, message, properties, groupId),
                    action => ValidatePassword(action, () => new EnterPasswordInfo(properties, action.Password)));
                break;
        }
    });

    /// <summary>
    /// The claims token runs out: the Controller logic renews it, with the user where the identity
    /// provider needs one.
    /// </summary>
    public void HandleTokenRenewal(TokenRenewal tokenRenewal) => _work.Enqueue(() =>
    {
        if (!tokenProvider.UpdateTokenId(tokenRenewal.Id, tokenRenewal.TimeLeft))
        {
            Log.Warn($"A Gateway asked to renew the unknown token '{tokenRenewal.Id}'.");
        }
    });

    public void HandleTokenRevocation(TokenRevocation tokenRevocation) => _work.Enqueue(() =>
    {
        Log.Warn($"Token '{tokenRevocation.Id}' is revoked, {tokenRevocation.TimeLeft} s left: {tokenRevocation.Reason}");
        Request(new DisplayMessageAction("token-revocation", string.Format(DisplayMessages.TokenRevoked, tokenRevocation.Reason, tokenRevocation.TimeLeft), null),
            Remove);
        _revocation = (DateTime.UtcNow.AddSeconds(tokenRevocation.TimeLeft), tokenRevocation.Reason);
    });

    public void HandleSessionRemoved(SessionRemoved sessionRemoved) => _work.Enqueue(() => SignOut(sessionRemoved.Reason));

    public void UploadLogs(string id, string hostname, string zipPath) => remedyActionHandler.UploadLogs(id, hostname, zipPath);

    private void Show(IConsumable consumable)
    {
        switch (consumable)
        {
            case MotdConsumable motd:
                Request(new MessageOfTheDayAction(motd.Message), Remove);
                break;
            case PasswordWarningConsumable warning:
                // The UI closes it with appCancelled.
                Request(new PasswordExpirationAction(warning.Message, warning.Expires) { Dismissable = true }, Remove);
                break;
            case ProfileConfigurationUpdateConsumable update:
                Request(new ProfileConfigurationUpdateAction(), action =>
                {
                    Remove(action);
                    update.ApplyProfileConfiguration();
                });
                break;
            case UnsupportedShortcutConsumable shortcut:
                Request(new DisplayMessageAction("unsupported-shortcut", $"'{shortcut.Source}' can't be opened on this system.", null), Remove);
                break;
            case TokenRenewalConsumable renewal:
                ShowRenewal(renewal.OnRenewalRequired);
                break;
            case RenewalMfaConsumable mfa:
                ShowRenewalMfa(mfa);
                break;
            case UpdateClientConsumable update:
                ShowClientUpdate(update.UpdateResult);
                break;
            default:
                Log.Warn($"Unknown consumable {consumable.GetType().Name}.");
                break;
        }
    }

    /// <summary>
    /// The renewal prompt of the session's identity provider. Its answer gives the provider what it
    /// signs in with and starts the renewal; a refused answer comes back as a new prompt with the
    /// error.
    /// </summary>
    private void ShowRenewal(System.Action onRenewalRequired)
    {
        var identityProvider = loginData.IdentityProvider;
        RenewUserAction action = identityProvider switch
        {
            SamlProvider or OidcProvider => new RenewExternalAction(identityProvider.Name),
            CertificateProvider { SecureCertificate: { Pin: null } certificate } when SmartCardReader.Holds(certificate.Id) =>
                new RenewCertificatePinAction(identityProvider.Name),
            CertificateProvider => new RenewCertificateAction(identityProvider.Name),
            _ => new RenewCredentialsAction(identityProvider.Name)
        };
        RemoveRequests(typeof(RenewUserAction));
        (action.ErrorMessage, _renewalError) = (_renewalError, null);
        Request(action, answer =>
        {
            switch (answer)
            {
                case RenewCredentialsAction credentials when identityProvider is CredentialProvider provider:
                    provider.Credentials = new Credentials(provider.Credentials?.Username, credentials.Password);
                    break;
                case RenewCertificatePinAction pin when identityProvider is CertificateProvider { SecureCertificate: { } certificate }
                                                        && !SmartCardReader.VerifyPin(certificate.Id, pin.Pin):
                    pin.ErrorMessage = new ErrorMessage(DisplayMessages.WrongPin);
                    actionCenter.RequestNewInput(pin);
                    return;
                case RenewExternalAction:
                    SignInAgainAtProvider(identityProvider, onRenewalRequired);
                    return;
            }

            onRenewalRequired();
        });
    }

    /// <summary>
    /// The second factor the Controller asks for before it renews the claims token; the consumable
    /// is told how it ended.
    /// </summary>
    private void ShowRenewalMfa(RenewalMfaConsumable mfa)
    {
        var identityProvider = loginData.IdentityProvider;
        var action = new OtpAction("renewal-mfa", mfa.OtpMessage, new RemedyProperties(null, Guid.Empty, identityProvider.Name), null, true);
        IOtpSeed seed = null;
        void Initialize()
        {
            seed = remedyActionHandler.InitializeOnBoardingOtpSeed(identityProvider);
            ApplySeed(action, seed);
        }

        try
        {
            Initialize();
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"The OTP of the renewal could not be set up: {e.Message}");
            mfa.OnFailure();
            return;
        }

        Request(action, answer => CheckInBackground(answer,
            isCanceled => remedyActionHandler.ValidateOnBoardingOtp(identityProvider, seed, answer.IsFido2 ? answer.Fido2Pin : answer.Otp, isCanceled),
            mfa.OnNewClaimsToken, Initialize, error =>
            {
                if (error is not OnBoardingLoginException)
                {
                    return false;
                }

                Remove(answer);
                mfa.OnAuthenticationExpired();
                return true;
            }));
    }

    /// <summary>
    /// The client update while it downloads, once it is ready (the answer starts it, or shows why
    /// it could not) and when the download failed (the answer dismisses it).
    /// </summary>
    private void ShowClientUpdate(UpdateClientResult result)
    {
        var action = new NewClientUpdateAction
        {
            IsDownloading = result.State == UpdateClientState.Downloading,
            UpdateLink = result.UpdateLink,
            IsUpgradableGnomeSoftware = result.IsUpgradableGnomeSoftware,
            ErrorMessage = result.State == UpdateClientState.Error ? new ErrorMessage(DisplayMessages.ClientUpdateFailed) : null
        };
        Request(action, answer =>
        {
            if (result.State != UpdateClientState.Complete || result.StartUpdateAction(out var errorMessage))
            {
                Remove(answer);
                return;
            }

            answer.ErrorMessage = errorMessage;
            actionCenter.RequestNewInput(answer);
        });
    }

    private void SignOut(string reason)
    {
        Log.Info($"Signing out: {reason}");
        OnLogout?.Invoke(false, new ErrorMessage(reason));
    }

    /// <summary>
    /// Asks the Controller how the OTP is answered; until it has said, an answer asks again.
    /// </summary>
    private void InitializeOtp(OtpAction action)
    {
        if (!remedyActionHandler.InitializeOtpSeed(loginData.IdentityProvider, action.RemedyProperties.ProviderId, out var seed))
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
            return;
        }

        ApplySeed(action, seed);
    }

    private static void ApplySeed(OtpAction action, IOtpSeed seed)
    {
        action.Initializing = false;
        action.ErrorMessage = null;
        switch (seed)
        {
            case SecretOtp secret:
                (action.Secret, action.Barcode, action.OtpUrl, action.InputType) = (secret.Secret, secret.Barcode, secret.OtpAuthUrl, secret.InputType);
                break;
            case RadiusChallenge radius:
                (action.Message, action.RadiusState, action.Timeout, action.InputType) = (radius.ResponseMessage, radius.State, radius.Timeout, radius.InputType);
                break;
            case PushOtp push:
                (action.IsPush, action.SendPassword, action.Timeout) = (true, push.SendPassword, push.Timeout);
                break;
            case FIDO2Otp:
                action.IsFido2 = true;
                break;
            case NoSeed noSeed:
                action.InputType = noSeed.InputType;
                break;
        }
    }

    private void ValidateOtp(OtpAction action)
    {
        if (action.Initializing)
        {
            InitializeOtp(action);
            actionCenter.RequestNewInput(action);
            return;
        }

        var info = new OtpRequestInformation(action.RemedyProperties, action.IsFido2 ? action.Fido2Pin : action.Otp, action.RadiusState,
            action.Timeout, action.IsPush, action.IsFido2, action.SendPassword);
        var identityProvider = loginData.IdentityProvider;
        CheckInBackground(action, isCanceled =>
        {
            remedyActionHandler.ValidateOtp(identityProvider, info, isCanceled);
            return true;
        }, _ => { }, () => InitializeOtp(action));
    }

    /// <summary>
    /// Checks the answer away from the logic thread. A valid answer ends the action; a refused one
    /// stays open with the error, and a refused RADIUS answer asks for a new challenge first.
    /// handled takes the errors of the caller's own.
    /// </summary>
    private void CheckInBackground<TResult>(OtpAction action, Func<Func<bool>, TResult> check, Action<TResult> onValid, System.Action initialize,
        Func<Exception, bool>? handled = null)
    {
        var task = action.PushTask = new PushOtpTask();
        Task.Run(() => check(() => task.Canceled)).ContinueWith(validation => _work.Enqueue(() =>
        {
            var error = validation.Exception?.InnerException;
            if (task.Canceled || !_actions.Contains(action) || (error != null && handled?.Invoke(error) == true))
            {
                return;
            }

            switch (error)
            {
                case null:
                    Remove(action);
                    onValid(validation.Result);
                    return;
                case RadiusReinitializeException radius:
                    initialize();
                    action.ExtraErrorMessage = new ErrorMessage(radius.Message);
                    break;
                case ErrorMessageException refused:
                    action.ErrorMessage = refused.ErrorMessage;
                    break;
                default:
                    Log.Error($"OTP validation failed: {error}");
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                    break;
            }

            actionCenter.RequestNewInput(action);
        }));
    }

    private void ValidatePassword(Ui.UserAction action, Func<EnterPasswordInfo> info)
    {
        try
        {
            if (remedyActionHandler.ValidateEnterPassword(info(), out var errorMessage))
            {
                Remove(action);
                return;
            }

            action.ErrorMessage = errorMessage;
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
        }

        actionCenter.RequestNewInput(action);
    }

    /// <summary>
    /// Signs in again at the external identity provider, and sends its new token as the password.
    /// </summary>
    private void ValidateExternalPassword(EnterPasswordExternalAction action)
    {
        var identityProvider = loginData.IdentityProvider;
        SignInAgainAtProvider(identityProvider, () => ValidatePassword(action, () => new EnterPasswordInfo(action.RemedyProperties,
            samlToken: (identityProvider as SamlProvider)?.Token, idToken: (identityProvider as OidcProvider)?.IdToken)));
    }

    /// <summary>
    /// Gets a new token from the external identity provider, then goes on; a stored refresh token
    /// may get it at once, without the browser.
    /// </summary>
    private void SignInAgainAtProvider(IdentityProvider identityProvider, System.Action then)
    {
        var handler = providerHandlerFactory.CreateProviderHandler(identityProvider)!;
        void Done()
        {
            handler.CleanUp();
            then();
        }

        if (handler.RenewToken(() => _work.Enqueue(Done), null, false, false))
        {
            Done();
        }
    }

    /// <summary>
    /// The claim suffix and the time, signed with the key of the user's certificate: a card's, which
    /// the PIN opens, or the one in the user's store, which asks for no PIN.
    /// </summary>
    private static SignedData Sign(SecureCertificate certificate, RemedyProperties properties, string? pin)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadOnly);
        using var found = SmartCardReader.Holds(certificate.Id)
            ? SmartCardReader.OpenKey(certificate.Id, pin) ?? throw new ErrorMessageException(DisplayMessages.WrongPin)
            : store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Id, false).FirstOrDefault()
              ?? throw new ErrorMessageException(DisplayMessages.CertificateFailed);
        var data = $"{properties.ClaimSuffix}:{DateTime.UtcNow:O}";
        var bytes = Encoding.UTF8.GetBytes(data);
        using var rsa = found.GetRSAPrivateKey();
        using var ecdsa = rsa == null ? found.GetECDsaPrivateKey() : null;
        var signature = rsa?.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                        ?? ecdsa?.SignData(bytes, HashAlgorithmName.SHA256)
                        ?? throw new ErrorMessageException(DisplayMessages.CertificateFailed);
        return new SignedData { Data = data, Signature = Convert.ToBase64String(signature), Certificate = Convert.ToBase64String(found.RawData) };
    }

    /// <summary>
    /// Shows the action; onAnswer runs when the user answers it.
    /// </summary>
    private void Request<TAction>(TAction action, Action<TAction> onAnswer) where TAction : Ui.UserAction
    {
        // A prompt asked for again, as a notice of a fixed id is after each renewal, takes the place
        // of the pending one; one of a group joins it in the action center.
        _actions.Where(pending => pending.Id == action.Id && pending.GroupIds.Count == 0).ToList().ForEach(Remove);
        action.OnUserInput += () => onAnswer(action);
        _actions.Add(action);
        actionCenter.RequestNewInput(action);
    }

    /// <summary>
    /// The other actions of its groups leave with it.
    /// </summary>
    private void Remove(Ui.UserAction action)
    {
        _actions.RemoveAll(other => other == action || other.GroupIds.Intersect(action.GroupIds).Any());
        actionCenter.RemoveRequest(action);
    }

    public void Dispose()
    {
        foreach (var action in _actions.ToList())
        {
            Remove(action);
        }
    }
}
