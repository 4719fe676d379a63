namespace Shared.Base.Types;

/// <summary>
/// A delay between attempts. Normal times out once its timeout has passed since the last restart,
/// Inactive counts as timed out at once, ForceNeverTimeout never times out.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        Normal,
        Inactive,
        ForceNeverTimeout
    }

    private Time _deadline;

    public RetryTimer(TimePassed timeout, Behavior behavior)
    {
        Timeout = timeout;
        TimeoutBehavior = behavior;
        _deadline = Time.GetTimeInSecondsSinceStart() + timeout;
    }

    public Behavior TimeoutBehavior { get; set; }

    protected TimePassed Timeout { get; set; }

    public bool HasTimedOut(Time currentTime)
    {
        return TimeoutBehavior switch
        {
            Behavior.Inactive => true,
            Behavior.ForceNeverTimeout => false,
            _ => currentTime >= _deadline
        };
    }

    /// <summary>
    /// Makes sure the timer does not time out within the buffer from now; an inactive timer starts
    /// running for the buffer.
    /// </summary>
    public void AddTimeoutBuffer(TimePassed buffer)
    {
        var bufferEnd = Time.GetTimeInSecondsSinceStart() + buffer;
        if (TimeoutBehavior == Behavior.Inactive)
        {
            TimeoutBehavior = Behavior.Normal;
            _deadline = bufferEnd;
        }
        else if (bufferEnd > _deadline)
        {
            _deadline = bufferEnd;
        }
    }

    public virtual void Reset()
    {
        TimeoutBehavior = Behavior.Inactive;
    }

    public void RestartTimer(Time currentTime, Behavior behavior)
    {
        OnRestart(TimeoutBehavior == Behavior.Normal);
        TimeoutBehavior = behavior;
        _deadline = currentTime + Timeout;
    }

    /// <summary>
    /// Called before each restart; consecutive is true when no Reset came since the last one.
    /// </summary>
    protected virtual void OnRestart(bool consecutive)
    {
    }
}
