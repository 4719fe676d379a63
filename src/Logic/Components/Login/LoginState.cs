/*
 * Enumerates five sign-in states as plain enum values, from Setup to OnBoardingOtp.
 */
namespace Shared.Client.Logic.Components.Login;

public enum LoginState
{
    Setup,
    Login,
    NeedsProcessing,
    LoggingIn,
    OnBoardingOtp
}
