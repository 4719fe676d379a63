/*
 * Signs in with a user name and password. These come from the form, or from the secure storage
 * under the profile id when stored credentials are chosen or auto sign-in runs. The credentials
 * are put on the credential provider of the login data before the shared Login call runs. After
 * success, or after an on-boarding OTP request, they are kept or removed according to the
 * Controller's policy and the user's choice. Errors go on the action and the form is asked for
 * again, except that an I/O failure during auto sign-in is rethrown after the form is left busy.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Login step for user name and password. Credentials the user asked to remember are kept in
    /// the secure storage under the profile; auto sign-in uses them.
    /// </summary>
    public class CredentialsLoginHandler(IActionCenter actionCenter, ControllerLoginApi controllerLoginApi, LoginData loginData,
        AppSettings appSettings, ISecureStorage secureStorage, Profile profile)
        : ConnectLoginHandler<CredentialsLoginAction>(actionCenter, controllerLoginApi, loginData, appSettings)
    {
        private CredentialProvider Provider => (CredentialProvider)LoginData.IdentityProvider;

        /// <summary>
        /// Auto sign-in needs both permission and stored credentials for this profile.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && secureStorage.FetchCredentials(profile.Id) != null;

        protected override void DefaultActionData(CredentialsLoginAction action)
        {
            var stored = secureStorage.FetchCredentials(profile.Id);
            // Only the user name is prefilled from storage, never the password, and remember me is
            // checked whenever anything is stored.
            action.Username = stored?.Username ?? action.Username;
            action.RememberMe = stored != null;
        }

        protected override void HandleInput(CredentialsLoginAction action)
        {
            // Stored credentials may be null when nothing is stored; the empty user name check
            // below catches that.
            var credentials = action.UseStoredCredentials || action.AutoLoginOngoing
                ? secureStorage.FetchCredentials(profile.Id)
                : new Credentials(action.Username, action.Password);
            // The typed password is cleared from the action at once, so it never stays on the form
            // after this input.
            action.Password = null;
            // Missing stored credentials and an empty user name both show as a failed
            // authentication, without contacting the Controller.
            if (string.IsNullOrEmpty(credentials?.Username))
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.AuthenticationFailed);
                RequestNewInput(action);
                return;
            }

            Provider.Credentials = credentials;
            Provider.RememberMe = action.RememberMe;
            try
            {
                Login();
                // Credentials are remembered only after Login returns, so a refused password is
                // never stored.
                RememberCredentials(credentials, action.RememberMe);
                Finish(LoginState.LoggingIn);
            }
            catch (OnBoardingOtpException e)
            {
                try
                {
                    LoginData.OnBoardingOtpMessage = e.OtpMessage;
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    // An on-boarding OTP request means the password was accepted, so the
                    // credentials are remembered here too, after the seed is fetched.
                    RememberCredentials(credentials, action.RememberMe);
                    Finish(LoginState.OnBoardingOtp);
                }
                catch (ErrorMessageException e2)
                {
                    action.ErrorMessage = e2.ErrorMessage;
                    RequestNewInput(action);
                }
            }
            catch (IOErrorMessageException e) when (AutoLoginOngoing)
            {
                // Auto sign-in is tried again later, so the form stays busy.
                action.ErrorMessage = e.ErrorMessage;
                // The form stays busy and the exception is rethrown, so the caller sees the I/O
                // failure and can retry auto sign-in.
                action.AutoLoginOngoing = true;
                RequestNewInput(action, true);
                throw;
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// The Controller's keep-me-signed-in policy decides first, then remember me or the
        /// keep-credentials setting.
        /// </summary>
        private void RememberCredentials(Credentials credentials, bool rememberMe)
        {
            // Example: policy Disabled with remember me checked gives false and removes the stored
            // credentials; no policy, remember me unchecked and KeepCredentials on gives true.
            var keep = LoginData.ForceKeepMeSignedIn switch
            {
                Toggle.Enabled => true,
                Toggle.Disabled => false,
                _ => rememberMe || AppSettings.KeepCredentials
            };
            // The profile's flag follows the final decision, not just the checkbox.
            profile.RememberMe = keep;
            if (keep)
            {
                Log.Info($"Storing the credentials of {profile.ToLogString()}.");
                secureStorage.StoreCredentials(profile.Id, credentials);
            }
            else
            {
                secureStorage.RemoveCredentials(profile.Id);
            }
        }

        /// <summary>
        /// Cancelling only clears the error and shows the form again.
        /// </summary>
        protected override void HandleCancel(CredentialsLoginAction action)
        {
            action.ErrorMessage = null;
            RequestNewInput(action);
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
        }
    }
}
