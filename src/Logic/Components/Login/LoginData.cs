using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// What a sign-in works with and gathers: the Controller, the identity provider, the on-boarding
/// seed and the prompts to show once signed in.
/// </summary>
public class LoginData
{
    public ControllerUrl ControllerUrl { get; set; }
    public IdentityProvider IdentityProvider { get; set; }
    public IOtpSeed OnBoardingOtpSeed { get; set; }
    public string OnBoardingOtpMessage { get; set; }

    /// <summary>
    /// The Controller's keep-me-signed-in policy, which overrides the user's remember me.
    /// </summary>
    public Toggle? ForceKeepMeSignedIn { get; set; }

    public List<IConsumable> Consumables { get; } = [];
}
