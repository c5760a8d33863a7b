namespace Bit.Braretor;

/// <summary>A rectangle, optionally with rounded corners.</summary>
public sealed record BraretorRectangleAnnotation : BraretorAnnotation
{
    public required System.Drawing.RectangleF Rectangle
    {
        get;
        init
        {
            field = value;
        }
    }


    /// <remarks>Defaults to <see cref="BraretorShapeStyle.Default">the shared default style</see>.</remarks>
    public BraretorShapeStyle Style
    {
        get;
        init
        {
            field = value;
        }
    } = BraretorShapeStyle.Default;


    /// <remarks>Zero or less means square corners.</remarks>
    public float CornerRadius
    {
        get;
        init
        {
            field = value;
        }
    }


    /// <inheritdoc/>
    public override string Kind => "Rectangle";


    /// <inheritdoc/>
    public override System.Drawing.RectangleF GetBounds() => Rectangle;


    /// <inheritdoc/>
    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        // Only a positive radius rounds the corners; zero or a negative value gives a plain
        // rectangle.
        var path = CornerRadius > 0f
            ? new BraretorPathBuilder().AddRoundedRectangle(Rectangle, CornerRadius).Build()
            : new BraretorPathBuilder().AddRectangle(Rectangle).Build();

        // The fill is painted before the stroke, so the outline lies on top and keeps its full
        // width over the interior.
        if (Style.FillColor is { } fill)
        {
            canvas.FillPath(path, fill, BraretorFillRule.NonZero);
        }
        if (Style.StrokeColor is { } stroke)
        {
            canvas.StrokePath(path, stroke, Style.Stroke);
        }
    }


    /// <inheritdoc/>
    public override BraretorAnnotation Translate(float dx, float dy)
    {
        return this with
        {
            Rectangle = Offset(Rectangle, dx, dy),
        };
    }


    /// <inheritdoc/>
    public override BraretorAnnotation ForScale(double scale)
    {
        // At scale 1 the same instance comes back, not a copy.
        if (scale == 1d)
        {
            return this;
        }


        // The radius and stroke width scale along with the rectangle, so the shape keeps its
        // proportions: at scale 2 a radius of 4 becomes 8.
        return this with
        {
            Rectangle = Scale(Rectangle, scale),
            CornerRadius = (float)(CornerRadius * scale),
            Style = Style.ForScale(scale),
        };
    }


    /// <inheritdoc/>
    public override BraretorAnnotation Transform(System.Numerics.Matrix3x2 matrix)
    {
        // A rotation, flip or shear would no longer leave an upright rectangle, so that case is handed to the base
        // implementation.
        if (!MapsUpright(matrix))
        {
            return base.Transform(matrix);
        }


        // The radius and stroke width are scaled by the same factor the matrix applies to the
        // rectangle.
        var scale = BraretorAnnotation.ScaleOf(matrix);
        return this with
        {
            Rectangle = BraretorAnnotation.MapUpright(Rectangle, matrix),
            CornerRadius = CornerRadius * scale,
            Style = Style.ForScale(scale),
        };
    }


    internal static System.Drawing.RectangleF Offset(System.Drawing.RectangleF r, float dx, float dy)
        => new(r.X + dx, r.Y + dy, r.Width, r.Height);


    /// <summary>
    /// This scales about the origin, not about the rectangle's own corner, so its position moves
    /// too: (5, 5, 10, 20) at scale 2 becomes (10, 10, 20, 40).
    /// </summary>
    internal static System.Drawing.RectangleF Scale(System.Drawing.RectangleF r, double s)
        => new((float)(r.X * s), (float)(r.Y * s), (float)(r.Width * s), (float)(r.Height * s));
}


/// <summary>A closed or open multi-point polygon.</summary>
public sealed record BraretorPolygonAnnotation : BraretorAnnotation
{
    /// <summary>
    /// This is never null; when no points are given it stays an empty array.
    /// </summary>
    private readonly System.Numerics.Vector2[] _points = System.Array.Empty<System.Numerics.Vector2>();


    /// <remarks>Vertex order is significant; winding decides how overlapping faces fill under the non-zero rule.</remarks>
    public required System.Collections.Generic.IReadOnlyList<System.Numerics.Vector2> Points
    {
        get => _points;
        // The list is copied, so later changes to the caller's list do not reach the annotation;
        // null is stored as empty.
        init => _points = value?.ToArray() ?? System.Array.Empty<System.Numerics.Vector2>();
    }


    /// <remarks>Defaults to <see cref="BraretorShapeStyle.Default">the shared default style</see>.</remarks>
    public BraretorShapeStyle Style
    {
        get;
        init
        {
            field = value;
        }
    } = BraretorShapeStyle.Default;


    /// <summary>Whether the last point connects back to the first. A closed polygon is filled; an open one is stroked only.</summary>
    /// <remarks>Defaults to <see langword="true"/>.</remarks>
    public bool Closed
    {
        get;
        init
        {
            field = value;
        }
    } = true;


    /// <inheritdoc/>
    public override string Kind => "Polygon";


    /// <inheritdoc/>
    public override System.Drawing.RectangleF GetBounds()
    {
        // Without this, the seed values below would come out as an inverted rectangle.
        if (_points.Length == 0)
        {
            return System.Drawing.RectangleF.Empty;
        }


        // The seeds are replaced by the first point, so a single point gives a zero-size rectangle
        // at that point.
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        foreach (var p in _points)
        {
            minX = System.MathF.Min(minX, p.X);
            minY = System.MathF.Min(minY, p.Y);
            maxX = System.MathF.Max(maxX, p.X);
            maxY = System.MathF.Max(maxY, p.Y);
        }


        // For example, (1, 2), (4, 0) and (3, 5) give X 1, Y 0, width 3, height 5.
        return System.Drawing.RectangleF.FromLTRB(minX, minY, maxX, maxY);
    }


    /// <inheritdoc/>
    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        // With fewer than two points there is no edge to draw, so nothing is rendered.
        if (_points.Length < 2)
        {
            return;
        }


        var path = new BraretorPathBuilder().AddPolygon(_points, Closed).Build();

        // An open polygon is never filled, even when a fill colour is set.
        if (Closed && Style.FillColor is { } fill)
        {
            canvas.FillPath(path, fill, BraretorFillRule.NonZero);
        }
        if (Style.StrokeColor is { } stroke)
        {
            canvas.StrokePath(path, stroke, Style.Stroke);
        }
    }


    /// <inheritdoc/>
    public override BraretorAnnotation Translate(float dx, float dy)
    {
        var offset = new System.Numerics.Vector2(dx, dy);
        return this with
        {
            Points = _points.Select(p => p + offset).ToArray(),
        };
    }


    /// <inheritdoc/>
    public override BraretorAnnotation ForScale(double scale)
    {
        if (scale == 1d)
        {
            return this;
        }


        return this with
        {
            Points = _points.Select(p => p * (float)scale).ToArray(),
            Style = Style.ForScale(scale),
        };
    }


    /// <inheritdoc/>
    public override BraretorAnnotation Transform(System.Numerics.Matrix3x2 matrix)
    {
        // Unlike the rectangle, a rotated polygon is still a polygon: every vertex can simply be carried through
        // the matrix and the shape comes out unchanged, only somewhere else.
        var through = Through(matrix);
        return this with
        {
            Points = _points.Select(p => System.Numerics.Vector2.Transform(p, through)).ToArray(),
            Style = Style.ForScale(BraretorAnnotation.ScaleOf(matrix)),
            // The turn is already in the vertices now; a sink must not be asked to apply it a second time.
            Rotation = 0f,
        };
    }
}
