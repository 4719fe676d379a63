namespace Shared.Communication;

public static class CommunicationHelper
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A token source that cancels once the request time-out has passed.
    /// </summary>
    public static CancellationTokenSource GetTimeoutTokenSource() => new(Timeout);
}
