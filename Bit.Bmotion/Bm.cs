namespace Bit.Bmotion;

/// <summary>
/// Shorthands that build motion targets and transitions.
/// </summary>
public static class Bm
{
    public static BmotionTarget To(BmotionValue? x = null, BmotionValue? y = null, BmotionValue? scale = null,
        BmotionValue? rotate = null, BmotionValue? opacity = null)
        => new() { X = x, Y = y, Scale = scale, Rotate = rotate, Opacity = opacity };

    public static BmotionTransition Tween(double duration, BmotionEase ease = BmotionEase.EaseOut, double delay = 0,
        BmotionRepeat repeat = default, double[]? times = null)
        => new() { Duration = duration, Ease = ease, Delay = delay, Repeat = repeat, Times = times };

    /// <summary>
    /// A spring of the given stiffness, damping and mass. It runs for the time the spring takes to
    /// settle: about four time constants of its decay.
    /// </summary>
    public static BmotionTransition Spring(double stiffness = 100, double damping = 10, double mass = 1)
    {
        var decay = damping / (2 * mass);
        return new()
        {
            Stiffness = stiffness,
            Damping = damping,
            Mass = mass,
            Duration = Math.Clamp(4 / Math.Max(decay, 0.001), 0.1, 3),
        };
    }
}
