namespace Shared.Base.Types;

/// <summary>
/// A retry timer whose timeout doubles on each restart without a Reset in between, from the
/// minimum up to the maximum; Reset brings it back to the minimum.
/// </summary>
public class RetryTimerIncreasing(TimePassed minTimeout, TimePassed maxTimeout, RetryTimer.Behavior behavior)
    : RetryTimer(minTimeout, behavior)
{
    public override void Reset()
    {
        base.Reset();
        Timeout = minTimeout;
    }

    protected override void OnRestart(bool consecutive)
    {
        Timeout = consecutive ? Math.Min(Timeout.Seconds * 2, maxTimeout.Seconds) : minTimeout;
    }
}
