/*
 * Defines a line annotation: a straight segment between two endpoints with a shape style, of which
 * only the stroke color is used. Bounds are the min/max box of the endpoints. Translate and
 * ForScale move or scale both endpoints directly. Transform maps the endpoints through
 * Through(matrix), scales the style and clears Rotation in the copy. Hit testing measures the
 * distance from the point, mapped by ToLocal, to the segment.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>A straight line segment.</summary>
public sealed record BraretorLineAnnotation : BraretorAnnotation
{
    /// <summary>
    /// Copy constructor used by `with`. All three properties must be copied here.
    /// </summary>
    [SetsRequiredMembersAttribute]
    private BraretorLineAnnotation(BraretorLineAnnotation original) : base(original)
    {
        Start = original.Start;
        End = original.End;
        Style = original.Style;
    }

    public BraretorLineAnnotation()
    {
        Style = BraretorShapeStyle.Default;
    }

    /// <summary>The start endpoint, in image coordinates.</summary>
    public required Vector2 Start { get; init; }

    /// <summary>The end endpoint, in image coordinates.</summary>
    public required Vector2 End { get; init; }

    /// <summary>
    /// The visual style. Only <see cref="BraretorShapeStyle.StrokeColor"/> is used; the fill is ignored because
    /// the segment is open.
    /// </summary>
    public BraretorShapeStyle Style { get; init; }

    /// <inheritdoc/>
    public override string Kind => "Line";

    /// <inheritdoc/>
    public override RectangleF GetBounds()
    {
        // Min and max make the box correct whatever the endpoint order. For example, Start (10,5)
        // and End (2,9) give left 2, top 5, right 10 and bottom 9. A horizontal or vertical line
        // gives zero height or width.
        return RectangleF.FromLTRB(
            MathF.Min(Start.X, End.X),
            MathF.Min(Start.Y, End.Y),
            MathF.Max(Start.X, End.X),
            MathF.Max(Start.Y, End.Y));
    }

    /// <inheritdoc/>
    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        // Without a stroke color the line is not drawn.
        if (Style.StrokeColor is { } stroke)
        {
            canvas.DrawLine(Start, End, stroke, Style.Stroke);
        }
    }

    /// <inheritdoc/>
    public override BraretorAnnotation Translate(float dx, float dy) => this with
    {
        Start = Start + new Vector2(dx, dy),
        End = End + new Vector2(dx, dy),
    };

    /// <inheritdoc/>
    public override BraretorAnnotation ForScale(double scale) =>
        scale == 1d ? this : this with
        {
            Start = Start * (float)scale,
            End = End * (float)scale,
            Style = Style.ForScale(scale),
        };

    /// <inheritdoc/>
    public override BraretorAnnotation Transform(Matrix3x2 matrix)
    {
        // Rotation is set to 0 in the copy, since the endpoints themselves are replaced by their
        // mapped positions.
        var full = Through(matrix);
        return this with
        {
            Start = Vector2.Transform(Start, full),
            End = Vector2.Transform(End, full),
            Style = Style.ForScale(ScaleOf(matrix)),
            Rotation = 0f,
        };
    }

    /// <inheritdoc/>
    public override bool HitTest(Vector2 point, float tolerance = 4)
    {
        // Half the stroke width is added so the drawn thickness counts. With width 6 and tolerance
        // 4, any point within 7 units is a hit.
        return DistanceToSegment(ToLocal(point), Start, End) <= tolerance + (Style.Stroke.Width / 2f);
    }

    internal static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        var lengthSquared = ab.LengthSquared();
        // A segment shorter than about 0.001 units is treated as a point, which avoids dividing by
        // a near-zero length.
        if (lengthSquared < 1e-6f)
        {
            return Vector2.Distance(p, a);
        }

        // The projection factor is clamped to [0,1] so the nearest point lies on the segment. For
        // a (0,0), b (10,0) and p (15,3): the dot product is 150 and the squared length 100, so t
        // = 1.5 is clamped to 1. The nearest point is (10,0) and the distance is √34 ≈ 5.83.
        var t = Math.Clamp(Vector2.Dot(p - a, ab) / lengthSquared, 0f, 1f);
        var nearest = a + (ab * t);
        return Vector2.Distance(p, nearest);
    }
}
