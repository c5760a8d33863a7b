using System.Numerics;

namespace Bit.Braretor;

/// <summary>Measures text and turns it into outlines, for the text, callout and step annotations.</summary>
public interface IBraretorTextRasterizer
{
    BraretorTextMetrics Measure(string text, BraretorTextStyle style);

    /// <summary>The outline of the text with its first baseline starting at <paramref name="origin"/>, or null when it cannot be drawn.</summary>
    BraretorVectorPath? GetTextPath(string text, Vector2 origin, BraretorTextStyle style);
}
