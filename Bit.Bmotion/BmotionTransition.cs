namespace Bit.Bmotion;

/// <summary>The pace of a tween.</summary>
public enum BmotionEase
{
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut,
}

/// <summary>How often an animation plays again after its first run.</summary>
public readonly record struct BmotionRepeat(int Count)
{
    public static readonly BmotionRepeat None = new(0);

    /// <summary>Plays again without end.</summary>
    public static readonly BmotionRepeat Forever = new(-1);
}

/// <summary>
/// How an element moves to its target: a tween of a fixed duration and ease, or a spring.
/// </summary>
public sealed record BmotionTransition
{
    /// <summary>The length of one run, in seconds.</summary>
    public double Duration { get; init; } = 0.3;
    public BmotionEase Ease { get; init; } = BmotionEase.EaseOut;
    /// <summary>The wait before the run starts, in seconds.</summary>
    public double Delay { get; init; }
    public BmotionRepeat Repeat { get; init; }
    /// <summary>Where each keyframe falls, as fractions of the run (0 to 1).</summary>
    public double[]? Times { get; init; }
    /// <summary>Spring settings; a spring runs as a tween as long as the spring takes to settle.</summary>
    public double? Stiffness { get; init; }
    public double? Damping { get; init; }
    public double? Mass { get; init; }

    public BmotionTransition WithDelay(double delay) => this with { Delay = delay };

    internal object ToJs() => new
    {
        duration = Duration,
        delay = Delay,
        easing = Stiffness is null ? Ease switch
        {
            BmotionEase.Linear => "linear",
            BmotionEase.EaseIn => "ease-in",
            BmotionEase.EaseInOut => "ease-in-out",
            _ => "ease-out",
        } : SpringEasing,
        iterations = Repeat.Count < 0 ? -1 : Repeat.Count + 1,
        times = Times,
    };

    /// <summary>An under-damped spring overshoots a little; a damped one settles straight in.</summary>
    private string SpringEasing => DampingRatio < 1 ? "cubic-bezier(0.34, 1.3, 0.64, 1)" : "cubic-bezier(0.22, 1, 0.36, 1)";

    private double DampingRatio => (Damping ?? 10) / (2 * Math.Sqrt((Stiffness ?? 100) * (Mass ?? 1)));
}
