/*
 * Describes a text label that sizes its box from a live measurement, a stored size or an estimate.
 * It places that box around Position through the style's alignment and baseline, then draws an
 * optional padded rounded background before filling and stroking the text outline. GetBounds and
 * Render both place the box through TextBox, but only Render asks the rasterizer. The two can
 * therefore disagree when the live measurement differs from MeasuredSize or the estimate.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Text placed at <see cref="Position"/>, which the style's alignment and baseline anchor, over an
/// optional rounded background.
/// </summary>
public sealed record BraretorTextAnnotation : BraretorAnnotation
{
    public required string Text { get; init; }

    public required Vector2 Position { get; init; }

    public BraretorTextStyle Style { get; init; } = new();

    public BraretorRgba32? BackgroundColor { get; init; }

    public float BackgroundPadding { get; init; } = 6F;

    public float BackgroundCornerRadius { get; init; } = 4F;

    /// <summary>The size measured by the last rasterizer that drew the text; null until measured.</summary>
    public SizeF? MeasuredSize { get; init; }

    public override string Kind => "Text";

    /// <summary>A size from the font size alone, for text never measured.</summary>
    internal static SizeF Estimate(string text, BraretorTextStyle style)
    {
        // Split never returns an empty array, so Max below always has a line to look at; null text
        // becomes one empty line of width zero.
        var lines = (text ?? string.Empty).Split('\n');
        var longest = lines.Max(static l => l.Length);
        // Each character counts as 0.55 em wide, plus letter spacing between characters. Example:
        // "ab\ncde" at font size 10, spacing 1 and line height 1.2 gives 3*10*0.55 + 2*1 = 18.5
        // wide by 2*10*1.2 = 24 high.
        return new SizeF(longest * style.FontSize * 0.55F + Math.Max(0, longest - 1) * style.LetterSpacing, lines.Length * style.FontSize * style.LineHeight);
    }

    /// <summary>Where the text box's top-left corner lies for a box of <paramref name="size"/> anchored at <paramref name="anchor"/>.</summary>
    internal static Vector2 Origin(Vector2 anchor, SizeF size, float ascent, BraretorTextStyle style)
    {
        var x = style.Alignment switch
        {
            BraretorTextAlignment.Center => anchor.X - size.Width / 2,
            BraretorTextAlignment.End => anchor.X - size.Width,
            _ => anchor.X,
        };
        // Alphabetic lifts the box by the ascent so the first baseline lies on the anchor; any
        // value not listed keeps the box's top edge on the anchor.
        var y = style.Baseline switch
        {
            BraretorTextBaseline.Middle => anchor.Y - size.Height / 2,
            BraretorTextBaseline.Alphabetic => anchor.Y - ascent,
            BraretorTextBaseline.Bottom => anchor.Y - size.Height,
            _ => anchor.Y,
        };
        return new Vector2(x, y);
    }

    private RectangleF TextBox(SizeF size, float ascent)
    {
        var origin = Origin(Position, size, ascent, Style);
        return new RectangleF(origin.X, origin.Y, size.Width, size.Height);
    }

    public override RectangleF GetBounds()
    {
        var size = MeasuredSize ?? Estimate(Text, Style);
        // Without a rasterizer the ascent is taken as 0.8 of the font size, the same fallback
        // Render uses.
        var box = TextBox(size, Style.FontSize * 0.8F);
        // Padding widens the bounds only when a background will be drawn.
        if (BackgroundColor is not null) box.Inflate(BackgroundPadding, BackgroundPadding);
        return box;
    }

    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        var metrics = context.TextRasterizer?.Measure(Text, Style);
        // A live measurement wins when its width is positive; otherwise the stored size is used,
        // then the estimate.
        var size = metrics is { Width: > 0 } m ? new SizeF(m.Width, m.Height) : MeasuredSize ?? Estimate(Text, Style);
        var ascent = metrics is { Ascent: > 0 } a ? a.Ascent : Style.FontSize * 0.8F;
        var box = TextBox(size, ascent);
        if (BackgroundColor is { } background)
        {
            // RectangleF is a value type, so inflating this copy leaves box at the text size that
            // the baseline below is computed from.
            var area = box;
            area.Inflate(BackgroundPadding, BackgroundPadding);
            canvas.FillPath(new BraretorPathBuilder().AddRoundedRectangle(area, BackgroundCornerRadius).Build(), background);
        }

        // The box's top plus the ascent is the first baseline, which is the origin DrawText
        // expects.
        DrawText(canvas, context, Text, new Vector2(box.X, box.Y + ascent), Style);
    }

    /// <summary>Fills (and strokes) the outline of text whose first baseline starts at <paramref name="origin"/>.</summary>
    internal static bool DrawText(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context, string text, Vector2 origin, BraretorTextStyle style)
    {
        // Empty text, no rasterizer or an empty outline means nothing is drawn and false is
        // returned.
        if (string.IsNullOrEmpty(text) || context.TextRasterizer?.GetTextPath(text, origin, style) is not { IsEmpty: false } path) return false;
        if (style.FillColor is { } fill) canvas.FillPath(path, fill);
        // The stroke is drawn after the fill, so the outline lies over it.
        if (style.StrokeColor is { } stroke) canvas.StrokePath(path, stroke, style.Stroke);
        return true;
    }

    public override BraretorAnnotation Translate(float dx, float dy) => this with { Position = Position + new Vector2(dx, dy) };

    /// <summary>
    /// A scale of exactly 1 returns this same instance; otherwise Position scales about the origin,
    /// together with every size-bearing property.
    /// </summary>
    public override BraretorAnnotation ForScale(double scale) => scale == 1d ? this : this with
    {
        Position = Position * (float)scale,
        Style = Style.ForScale(scale),
        BackgroundPadding = (float)(BackgroundPadding * scale),
        BackgroundCornerRadius = (float)(BackgroundCornerRadius * scale),
        MeasuredSize = MeasuredSize is { } size ? new SizeF((float)(size.Width * scale), (float)(size.Height * scale)) : null,
    };
}
