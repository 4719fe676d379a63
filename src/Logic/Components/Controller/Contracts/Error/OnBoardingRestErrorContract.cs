/*
 * Body of a precondition-failed answer. OtpRequired true makes the controller cycle start the
 * login OTP step.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class OnBoardingRestErrorContract
{
    public string Message { get; set; }
    public bool OtpRequired { get; set; }
    public string? OtpMessage { get; set; }
    public string? Username { get; set; }
}
