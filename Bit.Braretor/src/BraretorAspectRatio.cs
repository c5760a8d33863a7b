using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;

namespace Bit.Braretor;

/// <summary>The width:height shape of a rectangle.</summary>
/// <param name="Width">The width part, e.g. <c>16</c> in <c>16:9</c>.</param>
/// <param name="Height">The height part, e.g. <c>9</c> in <c>16:9</c>.</param>
public readonly record struct BraretorAspectRatio(double Width, double Height)
{
    /// <param name="value">The width over the height, where <c>2</c> is twice as wide as it is tall.</param>
    public static BraretorAspectRatio FromValue(double value) => new(value, 1);

    /// <returns><see cref="Width"/> over <see cref="Height"/>, or <see cref="double.PositiveInfinity"/> when <see cref="Height"/> is zero.</returns>
    public double Value => Height is 0 ? double.PositiveInfinity : Width / Height;

    /// <returns>
    /// The biggest rectangle of this ratio which fits inside <paramref name="bounds"/>, placed at
    /// <paramref name="anchor"/> and at least one pixel on each side, or <see cref="Rectangle.Empty"/> when either of
    /// <paramref name="bounds"/>'s dimensions is not positive.
    /// </returns>
    /// <param name="bounds">The rectangle it is sized against.</param>
    public Rectangle FitInside(Rectangle bounds, BraretorAnchor anchor = BraretorAnchor.Center)
    {
        // This guard also keeps a zero height out of the division below.
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return Rectangle.Empty;

        double value = Value;

        #region Fitted

        // A wider box limits the height. Bounds of 1920x1080 with ratio 4:3 give 1440x1080.
        if (bounds.Width / (double)bounds.Height > value)
        {
            // Math.Max keeps the width at 1 even for a zero-width ratio, where height * value is
            // 0.
            int height = bounds.Height, width = Math.Max(1, (int)Math.Round(height * value));
            return anchor.Place(new Size(width, height), bounds);
        }

        // A taller box limits the width. Bounds of 1000x1000 with ratio 16:9 give 1000x563. With
        // Height 0, Value is infinity and the height comes out as 1.
        int wi = bounds.Width, he = Math.Max(1, (int)Math.Round(wi / value));
        return anchor.Place(new Size(wi, he), bounds);

        #endregion
    }

    /// <returns><see cref="Width"/> and <see cref="Height"/> with up to three decimals and no space around the colon, e.g. <c>16:9</c>.</returns>
    public override string @ToString()
    {
        // The invariant culture always writes "." as the decimal separator. "0.###" drops trailing
        // zeros, so 16:9 is not written as 16.000:9.000.
        return FormattableString.Invariant($"{Width:0.###}:{Height:0.###}");
    }
}
