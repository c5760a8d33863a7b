/*
 * Draws a filled disc with its step number centred inside. Render fills the circle given by
 * GetBounds and sizes the text to the radius. It measures the text with the context's rasterizer
 * when one is present, otherwise estimates it, then places a start-aligned baseline so the digits
 * sit in the middle. Translate, ForScale and HitTest move, resize and test the disc.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>A numbered disc marking a step in a sequence.</summary>
public sealed record BraretorStepAnnotation : BraretorAnnotation
{
    public required Vector2 Center { get; init; }

    public required int Number { get; init; }

    public float Radius { get; init; } = 18F;

    public BraretorRgba32 BackgroundColor { get; init; } = new(230, 40, 40, 255);

    public BraretorRgba32 ForegroundColor { get; init; } = BraretorRgba32.White;

    public BraretorTextStyle TextStyle { get; init; } = new()
    {
        Bold = true,
        Alignment = BraretorTextAlignment.Center,
        Baseline = BraretorTextBaseline.Middle,
        FillColor = BraretorRgba32.White,
    };

    public override string Kind => "Step";

    public override RectangleF GetBounds() => new(Center.X - Radius, Center.Y - Radius, Radius * 2, Radius * 2);

    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        canvas.FillPath(new BraretorPathBuilder().AddEllipse(GetBounds()).Build(), BackgroundColor);
        var text = Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The digits fill about the disc's inner square.
        var style = TextStyle with { FontSize = Radius, FillColor = TextStyle.FillColor ?? ForegroundColor };
        var metrics = context.TextRasterizer?.Measure(text, style);
        // Each metric falls back separately. A missing or zero width uses the estimate, and a
        // missing ascent or descent assumes 80% or 20% of the font size.
        var size = metrics is { Width: > 0 } m ? new SizeF(m.Width, m.Height) : BraretorTextAnnotation.Estimate(text, style);
        var ascent = metrics is { Ascent: > 0 } a ? a.Ascent : style.FontSize * 0.8F;
        var descent = metrics is { Descent: > 0 } d ? d.Descent : style.FontSize * 0.2F;
        // Digits have no descenders, so the ink is centred between the baseline and the ascent.
        var origin = new Vector2(Center.X - size.Width / 2, Center.Y + (ascent - descent) / 2);
        // Horizontal centring is already built into the origin, so alignment is forced to Start to
        // avoid shifting the text a second time.
        BraretorTextAnnotation.DrawText(canvas, context, text, origin, style with { Alignment = BraretorTextAlignment.Start });
    }

    public override BraretorAnnotation Translate(float dx, float dy) => this with { Center = Center + new Vector2(dx, dy) };

    public override BraretorAnnotation ForScale(double scale) => scale == 1d ? this : this with
    {
        Center = Center * (float)scale,
        Radius = (float)(Radius * scale),
        TextStyle = TextStyle.ForScale(scale),
    };

    /// <summary>
    /// A point up to tolerance pixels outside the rim still counts as a hit.
    /// </summary>
    public override bool HitTest(Vector2 point, float tolerance = 4) => Vector2.Distance(point, Center) <= Radius + tolerance;
}
