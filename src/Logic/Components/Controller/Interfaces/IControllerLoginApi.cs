using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

/// <summary>
/// Signs a user in at one Controller.
/// </summary>
public interface IControllerLoginApi
{
    bool IsControllerInitialized();

    void InitializeController(ControllerUrl controllerUrl, string? caFingerprint, string? identityProviderName,
        string? nextCaFingerprint, out IdentityProvider identityProvider, out string? newCertificate,
        out string? newCertificateFingerprint);

    void ResetConnection();

    void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages);

    void LoginWithOnBoardingOtp(LoginData loginData, string otp, Func<bool>? isCanceled);

    ProviderNameObject GetProviderDetails(string providerName);

    IOtpSeed InitializeOnBoardingOtpSeed();

    void CleanUp();
}
