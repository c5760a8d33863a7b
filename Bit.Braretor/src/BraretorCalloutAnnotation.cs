/*
 * Draws a rounded bubble with a triangular tail toward a target point, then centres text inside
 * it. Outline builds the bubble path, adding the tail only when the target lies outside the
 * bubble. Render fills and strokes that path, then refills the bubble's interior so that the
 * tail's stroke disappears inside it, and finally measures and draws the text. Translate, ForScale
 * and Transform return copies with the geometry and styles mapped; Transform falls back to the
 * base behaviour for matrices that are not upright.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>A speech bubble holding text, with a tail pointing at <see cref="Target"/>.</summary>
public sealed record BraretorCalloutAnnotation : BraretorAnnotation
{
    public required RectangleF Bubble { get; init; }

    public required Vector2 Target { get; init; }

    public string Text { get; init; } = string.Empty;

    public BraretorTextStyle TextStyle { get; init; } = new();

    public BraretorShapeStyle Style { get; init; } = new() { FillColor = BraretorRgba32.White, StrokeColor = BraretorRgba32.Black, Stroke = new BraretorStrokeStyle { Width = 2F } };

    public float CornerRadius { get; init; } = 6F;

    public override string Kind => "Callout";

    public override RectangleF GetBounds()
    {
        // The bounds must include the target because the tail reaches it, and they grow by half
        // the stroke width because the stroke straddles the outline.
        var bounds = RectangleF.Union(Bubble, new RectangleF(Target.X, Target.Y, 0, 0));
        var half = Style.Stroke.Width / 2;
        bounds.Inflate(half, half);
        return bounds;
    }

    private BraretorVectorPath Outline()
    {
        var builder = new BraretorPathBuilder().AddRoundedRectangle(Bubble, CornerRadius);
        var centre = new Vector2(Bubble.X + Bubble.Width / 2, Bubble.Y + Bubble.Height / 2);
        // A target inside the bubble gets no tail, which also avoids normalising a zero vector
        // when the target is the centre.
        if (!Bubble.Contains(Target.X, Target.Y))
        {
            // The tail's base sits on the bubble's centre line, a fifth of the shorter side wide.
            var direction = Target - centre;
            // The normal runs perpendicular to the tail's direction. Each base corner is offset
            // from the centre by a fifth of the shorter side, so a 100×40 bubble gets offsets of 8
            // and a base 16 across.
            var normal = Vector2.Normalize(new Vector2(-direction.Y, direction.X)) * (Math.Min(Bubble.Width, Bubble.Height) / 5);
            builder.AddPolygon([centre + normal, Target, centre - normal], true);
        }

        return builder.Build();
    }

    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        var path = Outline();
        // The fill comes first so that the stroke drawn next stays on top of it.
        if (Style.FillColor is { } fill) canvas.FillPath(path, fill);
        if (Style.StrokeColor is { } stroke) canvas.StrokePath(path, stroke, Style.Stroke);
        if (Style.FillColor is { } cover)
        {
            // The tail's stroke inside the bubble is covered again so the bubble reads as one shape.
            var inner = Bubble;
            var half = Style.Stroke.Width / 2;
            // The refill is inset by half the stroke width so it covers the tail's stroke without
            // touching the bubble's own stroke. Its corner radius shrinks by the same amount,
            // never below 0. The refill is skipped when the stroke would swallow the bubble.
            inner.Inflate(-half, -half);
            if (inner.Width > 0 && inner.Height > 0)
                canvas.FillPath(new BraretorPathBuilder().AddRoundedRectangle(inner, Math.Max(0, CornerRadius - half)).Build(), cover);
        }

        var metrics = context.TextRasterizer?.Measure(Text, TextStyle);
        // The measured size is used only when a rasterizer exists and reports a positive width;
        // otherwise the size is estimated.
        var size = metrics is { Width: > 0 } m ? new SizeF(m.Width, m.Height) : BraretorTextAnnotation.Estimate(Text, TextStyle);
        var ascent = metrics is { Ascent: > 0 } a ? a.Ascent : TextStyle.FontSize * 0.8F;
        var centre = new Vector2(Bubble.X + Bubble.Width / 2, Bubble.Y + Bubble.Height / 2);
        // The origin is the baseline start: the top of the centred text box plus the ascent. For
        // example, centre (50, 20), text 40×10 and ascent 8 give (30, 23).
        var origin = new Vector2(centre.X - size.Width / 2, centre.Y - size.Height / 2 + ascent);
        // Alignment is forced to Start because the origin is already the text's left edge.
        BraretorTextAnnotation.DrawText(canvas, context, Text, origin, TextStyle with { Alignment = BraretorTextAlignment.Start });
    }

    public override BraretorAnnotation Translate(float dx, float dy) => this with
    {
        Bubble = BraretorRectangleAnnotation.Offset(Bubble, dx, dy),
        Target = Target + new Vector2(dx, dy),
    };

    public override BraretorAnnotation ForScale(double scale) => scale == 1d ? this : this with
    {
        Bubble = BraretorRectangleAnnotation.Scale(Bubble, scale),
        Target = Target * (float)scale,
        TextStyle = TextStyle.ForScale(scale),
        Style = Style.ForScale(scale),
        CornerRadius = (float)(CornerRadius * scale),
    };

    public override BraretorAnnotation Transform(Matrix3x2 matrix)
    {
        // Rotating or skewing matrices cannot keep the bubble an axis-aligned rectangle, so they
        // go to the base implementation.
        if (!MapsUpright(matrix)) return base.Transform(matrix);
        var scale = ScaleOf(matrix);
        return this with
        {
            Bubble = MapUpright(Bubble, matrix),
            Target = Vector2.Transform(Target, matrix),
            TextStyle = TextStyle.ForScale(scale),
            Style = Style.ForScale(scale),
            CornerRadius = CornerRadius * scale,
        };
    }
}
