namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// What the Controller sent to start an OTP sign-in.
/// </summary>
public interface IOtpSeed
{
}
