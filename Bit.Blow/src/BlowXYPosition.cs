using System.Globalization;

namespace Bit.Blow;

/// <summary>
/// A point in diagram (flow) coordinates or, where stated, in screen pixels.
/// </summary>
public readonly record struct BlowXYPosition(double X, double Y)
{
    /// <summary>The origin, <c>(0, 0)</c>.</summary>
    public static readonly BlowXYPosition Zero = new(0, 0);

    /// <summary>The vector from <paramref name="other"/> to this point.</summary>
    public BlowXYPosition Subtract(BlowXYPosition other) => new(X - other.X, Y - other.Y);

    /// <summary>Rounded whole units, as read aloud: "120, 80".</summary>
    public override string ToString()
        => Math.Round(X).ToString(CultureInfo.InvariantCulture) + ", " + Math.Round(Y).ToString(CultureInfo.InvariantCulture);
}
