/*
 * The OTP and state sent with an on-boarding login.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OnBoardingOtp
{
    public string? Otp { get; set; }
    public string? State { get; set; }
}
