namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The user's OTP is already set up; only the code is asked for.
/// </summary>
public class NoSeed(string inputType) : IOtpSeed
{
    public string InputType { get; } = inputType;
}
