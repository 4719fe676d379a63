namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A Gateway's notice that the token Id runs out in TimeLeft seconds.
/// </summary>
public class TokenRenewal(string id, int timeLeft)
{
    public string Id { get; } = id;
    public int TimeLeft { get; } = timeLeft;
}
