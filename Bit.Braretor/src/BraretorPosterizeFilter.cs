/*
 * Snaps each RGB channel to the nearest of Levels evenly spaced values through a lookup table.
 */
namespace Bit.Braretor;

using System.Numerics;

/// <summary>Reduces each channel to a fixed number of discrete levels.</summary>
public sealed class BraretorPosterizeFilter : BraretorCurveOperation
{
    public BraretorPosterizeFilter(int levels) : base(Table(levels), Table(levels), Table(levels), null, "Posterize") => Levels = levels;

    public int Levels { get; }

    private static float[] Table(int levels)
    {
        if (levels is < 2 or > 256) throw new ArgumentOutOfRangeException(nameof(levels), "Levels must be between 2 and 256.");
        var steps = levels - 1;
        // With 3 levels, steps is 2, so 0.3 becomes round(0.6)/2 = 0.5.
        return BuildTable(v => MathF.Round(v * steps) / steps);
    }
}
