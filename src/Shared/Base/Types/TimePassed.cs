namespace Shared.Base.Types;

/// <summary>
/// A duration in seconds.
/// </summary>
public readonly struct TimePassed(double seconds)
{
    public double Seconds { get; } = seconds;

    public static implicit operator TimePassed(double seconds) => new(seconds);

    public override string ToString() => $"{Seconds:F1}s";
}
