using System.Globalization;

namespace Bit.Blow;

/// <summary>
/// The pan and zoom of the canvas: a flow point p is drawn at <c>p * Zoom + (X, Y)</c> on the pane.
/// </summary>
public readonly record struct BlowViewport(double X, double Y, double Zoom)
{
    /// <summary>No pan, zoom 1.</summary>
    public static readonly BlowViewport Identity = new(0, 0, 1);

    /// <summary>Pane pixels of a flow point.</summary>
    public BlowXYPosition FlowToScreen(BlowXYPosition p) => new(p.X * Zoom + X, p.Y * Zoom + Y);

    /// <summary>The flow point under pane pixels <paramref name="x"/>, <paramref name="y"/>.</summary>
    public BlowXYPosition ScreenToFlow(double x, double y) => new((x - X) / Zoom, (y - Y) / Zoom);

    /// <summary>The CSS transform that draws flow coordinates at this pan and zoom.</summary>
    public string ToTransform()
        => string.Create(CultureInfo.InvariantCulture, $"translate({X}px, {Y}px) scale({Zoom})");
}
