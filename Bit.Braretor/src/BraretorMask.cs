using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// A selection: where an operation or layer applies, and how strongly. Each kind draws its
/// coverage; the shared members invert, feather and fade it.
/// </summary>
public abstract record BraretorMask
{
    /// <summary>The threshold below which a feather is treated as none.</summary>
    private const float MinimumFeather = 0.05F;

    public abstract string Kind { get; }

    /// <summary>Whether the geometry is in pixels or in 0..1 fractions of the image.</summary>
    public BraretorMaskUnits Units { get; set; }

    /// <summary>Covers what the shape leaves out, and the reverse.</summary>
    public bool Inverted { get; set; }

    /// <summary>How far, in pixels, the edge is softened.</summary>
    public float Feather
    {
        get;
        set => field = float.IsFinite(value) ? Math.Max(0F, value) : 0F;
    }

    /// <summary>Scales the coverage, 0..1.</summary>
    public float Opacity
    {
        get;
        set => field = Math.Clamp(float.IsNaN(value) ? 0F : value, 0F, 1F);
    } = 1F;

    /// <summary>True when the mask covers nothing at all.</summary>
    public virtual bool IsEmpty => Opacity <= 0F;

    /// <summary>A mask covering the whole image.</summary>
    public static BraretorMask All() => new BraretorRectangleMask(new RectangleF(0, 0, 1, 1)) { Units = BraretorMaskUnits.Relative };

    /// <summary>
    /// Whether <see cref="RenderCoverage"/> can draw any window of the image. When false it is given
    /// the whole image and the window is cut out afterwards.
    /// </summary>
    private protected virtual bool DrawsWindows => false;

    /// <summary>Draws the plain coverage (before inversion, feather and opacity) into the window's buffer.</summary>
    protected internal abstract void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context);

    /// <summary>Pixel bounds of the covered area, or null when it cannot be bounded in advance.</summary>
    public virtual RectangleF? GetCoverageBounds(Size size) => null;

    /// <summary>The pixels the mask may cover at all, feather included, within the image.</summary>
    public Rectangle GetAffectedBounds(Size size)
    {
        var full = new Rectangle(Point.Empty, size);
        if (Inverted || GetCoverageBounds(size) is not { } bounds) return full;
        if (Feather >= MinimumFeather) bounds.Inflate(FeatherPad, FeatherPad);
        var area = Rectangle.FromLTRB(
            (int)MathF.Floor(bounds.Left), (int)MathF.Floor(bounds.Top), (int)MathF.Ceiling(bounds.Right), (int)MathF.Ceiling(bounds.Bottom));
        area.Intersect(full);
        return area;
    }

    private int FeatherPad => (int)MathF.Ceiling(Feather * 1.5F) + 1;

    protected virtual BraretorMask ScaleGeometry(double scale) => this;

    protected virtual BraretorMask TransformGeometry(Matrix3x2 matrix) => this;

    /// <summary>The mask for the image scaled by <paramref name="scale"/>; relative geometry is kept.</summary>
    public virtual BraretorMask ForScale(double scale)
    {
        if (scale == 1) return this;
        var scaled = Units == BraretorMaskUnits.Relative ? this : ScaleGeometry(scale);
        return scaled with { Feather = (float)(Feather * scale) };
    }

    /// <summary>The mask moved with the image by <paramref name="matrix"/> (pixel space).</summary>
    public virtual BraretorMask Transform(Matrix3x2 matrix)
    {
        if (matrix.IsIdentity) return this;
        // Relative geometry cannot follow a pixel transform, so it is taken over in pixels of the
        // unit square only when its own kind knows how; otherwise it is kept.
        var moved = Units == BraretorMaskUnits.Relative ? this : TransformGeometry(matrix);
        return moved with { Feather = Feather * BraretorAffineParts.Of(matrix).Scale };
    }

    /// <summary>Gives another mask this one's shared settings.</summary>
    protected BraretorMask Inherit(BraretorMask mask) =>
        mask with { Units = Units, Inverted = Inverted, Feather = Feather, Opacity = Opacity };

    public BraretorMask Invert() => this with { Inverted = !Inverted };

    public BraretorMask Union(BraretorMask other) => new BraretorCombinedMask(this, other, BraretorMaskCombineMode.Union);

    public BraretorMask Intersect(BraretorMask other) => new BraretorCombinedMask(this, other, BraretorMaskCombineMode.Intersect);

    public BraretorMask Subtract(BraretorMask other) => new BraretorCombinedMask(this, other, BraretorMaskCombineMode.Subtract);

    /// <summary>How many mask buffers drawing this mask holds at once.</summary>
    internal int MasksHeld()
    {
        var own = Feather >= MinimumFeather ? 1 : 0;
        return own + this switch
        {
            BraretorCombinedMask combined => Math.Max(combined.First.MasksHeld(), 1 + combined.Second.MasksHeld()),
            BraretorMorphedMask morphed => 2 + morphed.Source.MasksHeld(),
            _ => 1,
        };
    }

    /// <summary>Renders the coverage of the whole image.</summary>
    public BraretorMaskBuffer Render(Size size, BraretorImageBuffer? source = null, BraretorOperationContext? context = null) =>
        RenderWindow(size, new Rectangle(Point.Empty, size), source, context);

    /// <summary>Renders the coverage of <paramref name="window"/> of an image of <paramref name="size"/>.</summary>
    public BraretorMaskBuffer RenderWindow(Size size, Rectangle window, BraretorImageBuffer? source = null, BraretorOperationContext? context = null)
    {
        context ??= BraretorOperationContext.Default;
        if (window.Width <= 0 || window.Height <= 0) throw new ArgumentException("The window is empty.", nameof(window));
        var target = BraretorMaskBuffer.Create(window.Width, window.Height, 0, context.Allocator, context.Limits);
        try
        {
            RenderInto(target, new BraretorMaskRenderContext(size, source, context, Units, window));
            return target;
        }
        catch
        {
            target.Dispose();
            throw;
        }
    }

    /// <summary>Draws the finished coverage (inverted, feathered, faded) into a buffer of the context's window.</summary>
    public void RenderInto(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        var window = context.Window;
        var full = new Rectangle(Point.Empty, context.Size);
        var feathered = Feather >= MinimumFeather;
        target.Clear();
        if (DrawsWindows && !feathered)
        {
            RenderCoverage(target, new BraretorMaskRenderContext(context.Size, context.Source, context.Operation, Units, window));
        }
        else
        {
            // A feather reads coverage from around the window, so a larger area is drawn first.
            var area = full;
            if (DrawsWindows)
            {
                area = window;
                area.Inflate(FeatherPad, FeatherPad);
                area.Intersect(full);
            }

            using var whole = BraretorMaskBuffer.Create(area.Width, area.Height, 0, context.Operation.Allocator, context.Operation.Limits);
            RenderCoverage(whole, new BraretorMaskRenderContext(context.Size, context.Source, context.Operation, Units, area));
            if (Inverted && feathered)
            {
                // Inversion before the blur keeps the soft edge on the same side for both senses.
                var values = whole.Values;
                for (var i = 0; i < values.Length; i++) values[i] = (byte)(255 - values[i]);
            }

            if (feathered) whole.Blur(Feather / 2F);
            for (var y = window.Top; y < window.Bottom; y++)
            {
                if (y < area.Top || y >= area.Bottom) continue;
                var from = Math.Max(window.Left, area.Left);
                var to = Math.Min(window.Right, area.Right);
                if (to <= from) continue;
                whole.GetRow(y - area.Top).Slice(from - area.Left, to - from).CopyTo(target.GetRow(y - window.Top).Slice(from - window.Left));
            }

            if (Inverted && feathered)
            {
                // Rows outside the drawn area stay at 0; inverted, they are fully covered.
                FillOutside(target, window, area, 255);
                ApplyOpacity(target);
                return;
            }
        }

        if (Inverted)
        {
            var values = target.Values;
            for (var i = 0; i < values.Length; i++) values[i] = (byte)(255 - values[i]);
        }

        ApplyOpacity(target);
    }

    private static void FillOutside(BraretorMaskBuffer target, Rectangle window, Rectangle area, byte value)
    {
        for (var y = window.Top; y < window.Bottom; y++)
        {
            var row = target.GetRow(y - window.Top);
            for (var x = window.Left; x < window.Right; x++)
            {
                if (!area.Contains(x, y)) row[x - window.Left] = value;
            }
        }
    }

    private void ApplyOpacity(BraretorMaskBuffer target)
    {
        if (Opacity >= 1F) return;
        var scale = (int)MathF.Round(Opacity * 255F);
        var values = target.Values;
        for (var i = 0; i < values.Length; i++) values[i] = (byte)((values[i] * scale + 127) / 255);
    }
}
