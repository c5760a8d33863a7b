using System.Globalization;

namespace Bit.Blow;

/// <summary>
/// Collaboration-private inline-style builders for edge rendering: the interaction-target
/// stroke width is divided by the surface zoom so the hit area keeps its on-screen size.
/// Internal — this is not a content-facing styling utility.
/// </summary>
internal static class BlowEdgeStyles
{
    /// <summary>
    /// Invariant culture keeps the decimal point a dot, so 1.5 always yields "1.5px"; at zoom 2 the
    /// CSS resolves to 0.75px, keeping 1.5 screen pixels.
    /// </summary>
    public static string InteractionWidth(double width) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"stroke-width:calc({width}px / var(--bit-blow-zoom, 1));");
}
