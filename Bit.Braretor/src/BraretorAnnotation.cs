using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// A vector mark drawn above the image and its layers, in output coordinates. <see cref="Rotation"/>
/// turns it (in degrees, clockwise) about the centre of its bounds.
/// </summary>
public abstract record BraretorAnnotation
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Higher values draw later, above lower ones.</summary>
    public int ZIndex { get; set; }

    public float Rotation { get; set; }

    public float Opacity
    {
        get;
        set => field = Math.Clamp(float.IsNaN(value) ? 0F : value, 0F, 1F);
    } = 1F;

    public bool IsVisible { get; set; } = true;

    public bool IsLocked { get; set; }

    /// <summary>Free text for the caller.</summary>
    public string? Tag { get; set; }

    public abstract string Kind { get; }

    /// <summary>The unrotated bounds.</summary>
    public abstract RectangleF GetBounds();

    /// <summary>Draws the annotation in its own (unrotated) coordinates.</summary>
    public abstract void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context);

    public abstract BraretorAnnotation Translate(float dx, float dy);

    public abstract BraretorAnnotation ForScale(double scale);

    /// <summary>
    /// Moves the annotation with the image. The default keeps the shape and follows the matrix's
    /// translation, uniform scale and rotation.
    /// </summary>
    public virtual BraretorAnnotation Transform(Matrix3x2 matrix)
    {
        if (matrix.IsIdentity) return this;
        var parts = BraretorAffineParts.Of(matrix);
        var bounds = GetBounds();
        var centre = new Vector2(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        var target = Vector2.Transform(centre, matrix);
        var scaled = ForScale(parts.Scale);
        var scaledBounds = scaled.GetBounds();
        var moved = scaled.Translate(target.X - (scaledBounds.X + scaledBounds.Width / 2), target.Y - (scaledBounds.Y + scaledBounds.Height / 2));
        return moved with { Rotation = parts.RotationOf(Rotation) };
    }

    /// <summary>True when the point (output coordinates) lies on the annotation, within the tolerance.</summary>
    public virtual bool HitTest(Vector2 point, float tolerance = 4)
    {
        var bounds = GetBounds();
        bounds.Inflate(tolerance, tolerance);
        return bounds.Contains(ToLocal(point).X, ToLocal(point).Y);
    }

    /// <summary>The rotation about the bounds' centre, from local to output coordinates.</summary>
    public Matrix3x2 GetTransform()
    {
        if (Rotation == 0) return Matrix3x2.Identity;
        var bounds = GetBounds();
        return Matrix3x2.CreateRotation(Rotation * MathF.PI / 180F, new Vector2(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2));
    }

    /// <summary>The upright bounds of the rotated annotation.</summary>
    public RectangleF GetRotatedBounds()
    {
        var bounds = GetBounds();
        if (Rotation == 0) return bounds;
        var transform = GetTransform();
        return BraretorMaskRasterizer.BoundsOf(new[]
        {
            new Vector2(bounds.Left, bounds.Top), new Vector2(bounds.Right, bounds.Top),
            new Vector2(bounds.Right, bounds.Bottom), new Vector2(bounds.Left, bounds.Bottom),
        }.Select(p => Vector2.Transform(p, transform)));
    }

    /// <summary>Draws with the annotation's rotation, opacity and the render's scale.</summary>
    public void RenderWithTransform(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        if (!IsVisible || Opacity <= 0) return;
        var transform = canvas.Transform;
        var opacity = canvas.Opacity;
        try
        {
            canvas.Transform = GetTransform() * Matrix3x2.CreateScale((float)context.Scale) * transform;
            canvas.Opacity = opacity * Opacity;
            Render(canvas, context);
        }
        finally
        {
            canvas.Transform = transform;
            canvas.Opacity = opacity;
        }
    }

    /// <summary>The annotation's own rotation followed by <paramref name="matrix"/>.</summary>
    protected Matrix3x2 Through(Matrix3x2 matrix) => GetTransform() * matrix;

    /// <summary>A point of output coordinates in the annotation's unrotated coordinates.</summary>
    protected Vector2 ToLocal(Vector2 point) =>
        Rotation != 0 && Matrix3x2.Invert(GetTransform(), out var inverse) ? Vector2.Transform(point, inverse) : point;

    /// <summary>True when the matrix maps this (unrotated) annotation's rectangles to upright rectangles.</summary>
    protected bool MapsUpright(Matrix3x2 matrix) => Rotation == 0 && BraretorAffineParts.PreservesAxes(matrix);

    public static RectangleF MapUpright(RectangleF rectangle, Matrix3x2 matrix) => BraretorAffineParts.MapRectangle(rectangle, matrix);

    /// <summary>The uniform scale of a matrix (the square root of its determinant's size).</summary>
    public static float ScaleOf(Matrix3x2 matrix) => BraretorAffineParts.Of(matrix).Scale;
}
