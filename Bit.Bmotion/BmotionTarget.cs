namespace Bit.Bmotion;

/// <summary>
/// One animated value: a single number, or keyframes the animation passes through.
/// </summary>
public readonly struct BmotionValue
{
    public BmotionValue(params double[] frames) => Frames = frames;

    public double[] Frames { get; }

    public static implicit operator BmotionValue(double value) => new(value);

    public static implicit operator BmotionValue(double[] frames) => new(frames);
}

/// <summary>
/// The look an element animates to: its offset, scale, rotation and opacity. Unset values are left alone.
/// </summary>
public sealed record BmotionTarget
{
    public BmotionValue? X { get; init; }
    public BmotionValue? Y { get; init; }
    public BmotionValue? Scale { get; init; }
    public BmotionValue? Rotate { get; init; }
    public BmotionValue? Opacity { get; init; }

    /// <summary>The target as the browser module reads it: each set value as its keyframes.</summary>
    internal Dictionary<string, double[]> ToJs()
    {
        var values = new Dictionary<string, double[]>();
        if (X is { } x) values["x"] = x.Frames;
        if (Y is { } y) values["y"] = y.Frames;
        if (Scale is { } scale) values["scale"] = scale.Frames;
        if (Rotate is { } rotate) values["rotate"] = rotate.Frames;
        if (Opacity is { } opacity) values["opacity"] = opacity.Frames;
        return values;
    }

    /// <summary>The inline style of the target's first frame, for the markup rendered before any script runs.</summary>
    internal string ToStyle()
    {
        static double First(BmotionValue? v, double fallback) => v is { Frames.Length: > 0 } value ? value.Frames[0] : fallback;
        var style = new System.Text.StringBuilder();
        if (X is not null || Y is not null || Scale is not null || Rotate is not null)
        {
            style.Append(System.FormattableString.Invariant(
                $"transform:translate({First(X, 0)}px,{First(Y, 0)}px) scale({First(Scale, 1)}) rotate({First(Rotate, 0)}deg);"));
        }
        if (Opacity is not null) style.Append(System.FormattableString.Invariant($"opacity:{First(Opacity, 1)};"));
        return style.ToString();
    }
}
