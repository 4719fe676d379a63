namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A Gateway's notice that the token Id was revoked and stops working in TimeLeft seconds.
/// </summary>
public class TokenRevocation(string id, string reason, int timeLeft)
{
    public string Id { get; } = id;
    public string Reason { get; } = reason;
    public int TimeLeft { get; } = timeLeft;
}
