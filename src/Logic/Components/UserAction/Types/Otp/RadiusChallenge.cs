/*
 * A RADIUS challenge; ApplySeed shows ResponseMessage as the prompt and keeps State for the
 * answer.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class RadiusChallenge(string responseMessage, string state, int timeout, string inputType) : OtpSeedWithTimeout(timeout)
{
    public string ResponseMessage { get; } = responseMessage;
    public string State { get; } = state;
    public string InputType { get; } = inputType;
}
