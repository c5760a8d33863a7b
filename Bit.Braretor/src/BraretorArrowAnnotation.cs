/*
 * An arrow annotation: a shaft plus a filled triangular head. `Head` derives the head's base and
 * two wing points from the stroke width and the two factors. `GetBounds`, `Render` and `HitTest`
 * use the same geometry, so the bounds cover the wings. `Translate`, `ForScale` and `Transform`
 * return modified copies through `with`.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>A line from <see cref="Start"/> with a filled arrowhead at <see cref="End"/>.</summary>
public sealed record BraretorArrowAnnotation : BraretorAnnotation
{
    public required Vector2 Start { get; init; }

    public required Vector2 End { get; init; }

    public BraretorShapeStyle Style { get; init; } = BraretorShapeStyle.Default;

    /// <summary>The head's length in stroke widths.</summary>
    public float HeadLengthFactor { get; init; } = 4F;

    /// <summary>The head's width in stroke widths.</summary>
    public float HeadWidthFactor { get; init; } = 3F;

    public override string Kind => "Arrow";

    /// <summary>
    /// With stroke width 2 and the default factors, a 100-long horizontal line gets a head 8 long
    /// whose wings sit 3 either side of the base, 8 back from `End`.
    /// </summary>
    private (Vector2 Base, Vector2 Left, Vector2 Right) Head()
    {
        // The width is at least 1, so a hairline still gets a visible head.
        var width = Math.Max(1F, Style.Stroke.Width);
        var direction = End - Start;
        var length = direction.Length();
        // A near-zero-length arrow collapses every head point onto `End`, which avoids dividing by
        // zero.
        if (length < 1e-3F) return (End, End, End);
        direction /= length;
        // The head never grows past the line it sits on.
        var headLength = MathF.Min(width * HeadLengthFactor, length);
        var normal = new Vector2(-direction.Y, direction.X) * (width * HeadWidthFactor / 2);
        var basePoint = End - direction * headLength;
        return (basePoint, basePoint + normal, basePoint - normal);
    }

    public override RectangleF GetBounds()
    {
        var (_, left, right) = Head();
        // The bounds take in both endpoints and both wings, then grow by half the stroke so the
        // shaft's thickness is inside.
        var bounds = BraretorMaskRasterizer.BoundsOf([Start, End, left, right]);
        var half = Style.Stroke.Width / 2;
        bounds.Inflate(half, half);
        return bounds;
    }

    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        // Without a stroke colour nothing is drawn.
        if (Style.StrokeColor is not { } color) return;
        var (basePoint, left, right) = Head();
        // The shaft stops at the head's base so a translucent colour does not double up.
        if (Vector2.DistanceSquared(Start, basePoint) > 1e-6F)
            canvas.DrawLine(Start, basePoint, color, Style.Stroke);
        // The head is a closed triangle filled with the stroke colour.
        canvas.FillPath(new BraretorPathBuilder().AddPolygon([End, left, right], true).Build(), color);
    }

    public override BraretorAnnotation Translate(float dx, float dy) => this with
    {
        Start = Start + new Vector2(dx, dy),
        End = End + new Vector2(dx, dy),
    };

    /// <summary>
    /// Scaling is about the origin and also scales the stroke style; a scale of 1 returns the same
    /// instance.
    /// </summary>
    public override BraretorAnnotation ForScale(double scale) => scale == 1d ? this : this with
    {
        Start = Start * (float)scale,
        End = End * (float)scale,
        Style = Style.ForScale(scale),
    };

    public override BraretorAnnotation Transform(Matrix3x2 matrix)
    {
        if (matrix.IsIdentity) return this;
        // `Through` applies the arrow's own rotation before the matrix, so the endpoints come out
        // in their final places. `Rotation` is then reset to 0 so the turn is not applied twice.
        var full = Through(matrix);
        return this with
        {
            Start = Vector2.Transform(Start, full),
            End = Vector2.Transform(End, full),
            Style = Style.ForScale(ScaleOf(matrix)),
            Rotation = 0f,
        };
    }

    /// <summary>
    /// The distance is measured in unrotated coordinates. Half the head's width is added to the
    /// tolerance, so a point near a wing still hits, anywhere along the line.
    /// </summary>
    public override bool HitTest(Vector2 point, float tolerance = 4) =>
        BraretorLineAnnotation.DistanceToSegment(ToLocal(point), Start, End) <= tolerance + Style.Stroke.Width * HeadWidthFactor / 2;
}
