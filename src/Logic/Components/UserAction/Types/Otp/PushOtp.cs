namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The user approves the sign-in on a phone; SendPassword asks for the password with it.
/// </summary>
public class PushOtp(bool sendPassword, int timeout) : OtpSeedWithTimeout(timeout)
{
    public bool SendPassword { get; } = sendPassword;
}
