using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// A login step that signs in at the Controller of the login data.
    /// </summary>
    public abstract class ConnectLoginHandler<T>(IActionCenter actionCenter, ControllerLoginApi controllerLoginApi, LoginData loginData, AppSettings appSettings)
        : LoginHandler<T>(actionCenter) where T : class, ILoginAction, new()
    {
        protected LoginData LoginData { get; } = loginData;
        protected AppSettings AppSettings { get; } = appSettings;

        /// <summary>
        /// Gets the claims token, the entitlement tokens and the VPN certificate.
        /// </summary>
        protected void Login() => controllerLoginApi.Login(LoginData, new AuthenticationDisplayMessages());

        protected ProviderNameObject FetchProviderDetails() => controllerLoginApi.GetProviderDetails(LoginData.IdentityProvider.Name);

        protected IOtpSeed InitializeOnBoardingOtpSeed() => controllerLoginApi.InitializeOnBoardingOtpSeed();
    }
}
