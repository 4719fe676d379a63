/*
 * Checks RetryTimer and RetryTimerIncreasing: how the behavior decides time-outs, how the
 * increasing timeout doubles up to its maximum, and how a timeout buffer pushes the time-out
 * later. Time values behave as seconds to which a double offset can be added.
 */
using Shared.Base.Types;
using Xunit;

namespace Shared.Client.Tests.Base;

public class RetryTimerTests
{
    private static readonly Time Start = new(100);

    [Fact]
    public void BehaviorDecidesWhetherTheTimerHasTimedOut()
    {
        // An inactive timer counts as timed out straight away.
        var timer = new RetryTimer(30, RetryTimer.Behavior.Inactive);
        Assert.True(timer.HasTimedOut(Start));

        timer.RestartTimer(Start, RetryTimer.Behavior.Normal);
        // With a 30-second timeout from Start, 29.9 seconds later is not yet timed out and 30
        // seconds later is, so the bound is inclusive.
        Assert.False(timer.HasTimedOut(Start + 29.9));
        Assert.True(timer.HasTimedOut(Start + 30));

        // ForceNeverTimeout holds even 1000 seconds after the start.
        timer.TimeoutBehavior = RetryTimer.Behavior.ForceNeverTimeout;
        Assert.False(timer.HasTimedOut(Start + 1000));

        // Reset makes the timer count as timed out at once again.
        timer.Reset();
        Assert.True(timer.HasTimedOut(Start));
    }

    [Fact]
    public void IncreasingTimeoutDoublesUpToTheMaximumAndResetsToTheMinimum()
    {
        var timer = new RetryTimerIncreasing(1, 5, RetryTimer.Behavior.Inactive);
        // Timeouts from 1 up to 5: each restart doubles the last one, giving 1, 2 and 4, then 8 is
        // capped to 5 and stays at 5.
        var expected = new[] { 1d, 2, 4, 5, 5 };
        var now = Start;
        foreach (var timeout in expected)
        {
            timer.RestartTimer(now, RetryTimer.Behavior.Normal);
            Assert.False(timer.HasTimedOut(now + (timeout - 0.1)));
            Assert.True(timer.HasTimedOut(now + timeout));
            // Each round starts where the previous one timed out.
            now += timeout;
        }

        timer.Reset();
        timer.RestartTimer(now, RetryTimer.Behavior.Normal);
        // After Reset the next timeout is the minimum of 1 again.
        Assert.True(timer.HasTimedOut(now + 1));
    }

    [Fact]
    public void TimeoutBufferDelaysTheTimeOutFromNow()
    {
        var timer = new RetryTimer(1, RetryTimer.Behavior.Inactive);
        // Real time is used because the buffer counts from the current time.
        var now = Time.GetTimeInSecondsSinceStart();
        // A 60-second buffer keeps even an inactive timer from timing out 30 seconds later.
        timer.AddTimeoutBuffer(60);
        Assert.False(timer.HasTimedOut(now + 30));

        timer.RestartTimer(now, RetryTimer.Behavior.Normal);
        timer.AddTimeoutBuffer(60);
        Assert.False(timer.HasTimedOut(now + 30));
        // After a restart with the 1-second timeout and a 60-second buffer, 30 seconds on is still
        // not timed out but 120 seconds on is.
        Assert.True(timer.HasTimedOut(now + 120));
    }
}
