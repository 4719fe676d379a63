namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The Controller asks for an OTP to on-board this device.
/// </summary>
public class OnBoardingOtpException() : Exception("On-boarding needs a one-time password.")
{
    public string OtpMessage { get; set; }
    public string Username { get; set; }
}
