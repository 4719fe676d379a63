namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public abstract class OtpSeedWithTimeout(int timeout) : IOtpSeed
{
    /// <summary>
    /// Seconds the Controller waits for the answer.
    /// </summary>
    public int Timeout { get; } = timeout;
}
