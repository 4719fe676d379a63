/*
 * Measures points in time with one stopwatch that starts when the type is first used, so every
 * Time in the process counts from the same origin and comparisons don't depend on the wall clock.
 */
using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>
/// A point in time, in seconds since the program started.
/// </summary>
public readonly struct Time(double seconds)
{
    /// <summary>
    /// Shared by all Time values; reading it never restarts it.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public double Seconds { get; } = seconds;

    public static Time GetTimeInSecondsSinceStart() => new(Clock.Elapsed.TotalSeconds);

    /// <summary>
    /// Adding 2.5 s to a Time of 10.0 s gives 12.5 s.
    /// </summary>
    public static Time operator +(Time time, TimePassed passed) => new(time.Seconds + passed.Seconds);
    public static bool operator >=(Time left, Time right) => left.Seconds >= right.Seconds;
    public static bool operator <=(Time left, Time right) => left.Seconds <= right.Seconds;
    public static bool operator >(Time left, Time right) => left.Seconds > right.Seconds;
    public static bool operator <(Time left, Time right) => left.Seconds < right.Seconds;

    public override string ToString() => $"{Seconds:F1}s";
}
