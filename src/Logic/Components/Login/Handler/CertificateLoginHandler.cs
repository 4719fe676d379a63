using System.Net;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.SmartCard;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Login step for a user certificate: the certificates with a private key in the user's store
    /// and those of the inserted smart cards are listed, and the one the user chooses signs in. A
    /// card's key is opened with its PIN, which is kept only with PIN caching on. The chosen one
    /// stays with this setup's provider for the session's renewals; after a sign-out the form
    /// preselects none.
    /// </summary>
    public class CertificateLoginHandler(IActionCenter actionCenter, ControllerLoginApi controllerLoginApi, LoginData loginData,
        AppSettings appSettings)
        : ConnectLoginHandler<CertificateLoginAction>(actionCenter, controllerLoginApi, loginData, appSettings)
    {
        private CertificateProvider Provider => (CertificateProvider)LoginData.IdentityProvider;

        protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && Provider.SecureCertificate != null;

        protected override void DefaultActionData(CertificateLoginAction action)
        {
            action.Certificates = UserCertificates();
            action.SetCertificateThumbprint(Provider.SecureCertificate?.Id);
            action.UsePinCaching = AppSettings.PinCaching;
        }

        protected override void HandleInput(CertificateLoginAction action)
        {
            if (action.CancelPinUi)
            {
                (action.ShowPinUi, action.CancelPinUi) = (false, false);
                RequestNewInput(action);
                return;
            }

            if (action.Refresh)
            {
                action.Certificates = UserCertificates();
                action.SetCertificateThumbprint(action.SelectedCertificate?.Id);
                action.Refresh = false;
                RequestNewInput(action);
                return;
            }

            if (action.SelectedCertificate == null || !PinOpensCard(action))
            {
                RequestNewInput(action);
                return;
            }

            Provider.SecureCertificate = action.SelectedCertificate;
            try
            {
                Login();
                Finish(LoginState.LoggingIn);
            }
            catch (OnBoardingOtpException e)
            {
                try
                {
                    LoginData.OnBoardingOtpMessage = e.OtpMessage;
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                }
                catch (ErrorMessageException e2)
                {
                    action.ErrorMessage = e2.ErrorMessage;
                    RequestNewInput(action);
                }
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                RequestNewInput(action);
            }
        }

        protected override void HandleCancel(CertificateLoginAction action)
        {
            action.ErrorMessage = null;
            RequestNewInput(action);
        }

        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
        }

        /// <summary>
        /// True for a certificate in the store, or one on a card that the given or cached PIN opens;
        /// else the PIN is asked for, with the error after a wrong one.
        /// </summary>
        private bool PinOpensCard(CertificateLoginAction action)
        {
            var certificate = action.SelectedCertificate;
            if (!SmartCardReader.Holds(certificate.Id))
            {
                return true;
            }

            var pin = action.Pin == null ? certificate.Pin : new NetworkCredential("", action.Pin).Password;
            action.Pin = null;
            action.ShowPinUi = pin == null || !SmartCardReader.VerifyPin(certificate.Id, pin);
            action.ErrorMessage = pin != null && action.ShowPinUi ? new ErrorMessage(DisplayMessages.WrongPin) : null;
            certificate.Pin = AppSettings.PinCaching && !action.ShowPinUi ? pin : null;
            return !action.ShowPinUi;
        }

        private static List<SecureCertificate> UserCertificates()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadOnly);
            return store.Certificates.Where(certificate => certificate.HasPrivateKey).Concat(SmartCardReader.Certificates())
                .Select(certificate => new SecureCertificate(certificate.Thumbprint, certificate.Subject)).ToList();
        }
    }
}
