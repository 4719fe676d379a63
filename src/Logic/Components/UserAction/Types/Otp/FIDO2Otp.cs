/*
 * An OTP seed for FIDO2; ApplySeed sets the OTP action's IsFido2 flag from it.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class FIDO2Otp(string challenge, bool isRegistrationFlow) : IOtpSeed
{
    public string Challenge { get; } = challenge;
    public bool IsRegistrationFlow { get; } = isRegistrationFlow;
}
