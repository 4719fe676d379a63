using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds the sign-in logic of one profile's session.
/// </summary>
public class LoginLogicFactory(
    Profile profile,
    ControllerLoginApi controllerLoginApi,
    IActionCenter actionCenter,
    AppSettings appSettings,
    ISecureStorage secureStorage,
    ProviderHandlerFactory providerHandlerFactory)
{
    /// <summary>
    /// An SSO client always signs in by itself.
    /// </summary>
    public LoginLogic Create(LoginData loginData, bool shouldAutoLogin, bool isSso) =>
        new(loginData, profile, controllerLoginApi, actionCenter, appSettings, secureStorage, providerHandlerFactory, shouldAutoLogin || isSso);
}
