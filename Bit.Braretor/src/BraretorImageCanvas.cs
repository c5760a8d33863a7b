/*
 * Draws filled paths, strokes, lines and scaled images onto a caller's buffer, mapping drawing
 * coordinates to pixels through Transform and scaling every alpha by Opacity. Shapes are
 * rasterized to per-pixel coverage and blended with Over. Images are sampled at each covered pixel
 * through the inverse of the image-to-canvas transform. The canvas owns nothing, so disposing it
 * leaves the buffer alone.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Draws anti-aliased shapes and images over a buffer it does not own, through a current
/// transform and opacity.
/// </summary>
public sealed class BraretorImageCanvas : IDisposable
{
    private BraretorImageCanvas(BraretorImageBuffer buffer, BraretorOperationContext context)
    {
        Buffer = buffer;
        Context = context;
    }

    public static BraretorImageCanvas FromBuffer(BraretorImageBuffer buffer, BraretorOperationContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // Without a context, the default one is used.
        return new BraretorImageCanvas(buffer, context ?? BraretorOperationContext.Default);
    }

    public BraretorImageBuffer Buffer { get; }

    public BraretorOperationContext Context { get; }

    public int Width => Buffer.Width;

    public int Height => Buffer.Height;

    /// <summary>Maps drawing coordinates to pixels.</summary>
    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;

    /// <summary>Multiplies the alpha of everything drawn, 0..1.</summary>
    public float Opacity { get; set; } = 1F;

    public void FillRectangle(RectangleF rectangle, BraretorRgba32 color) =>
        FillPath(new BraretorPathBuilder().AddRectangle(rectangle).Build(), color);

    public void FillPath(BraretorVectorPath path, BraretorRgba32 color, BraretorFillRule rule = BraretorFillRule.NonZero)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A fully transparent colour or a zero opacity draws nothing.
        if (color.A == 0 || Opacity <= 0) return;
        var pixels = Transform.IsIdentity ? path : path.Transform(Transform);
        // For example, colour alpha 128 at opacity 0.5 gives 128/255 × 0.5, about 0.25.
        var alpha = color.A / 255F * Math.Clamp(Opacity, 0F, 1F);
        // For each covered span, the callback receives the row y, the first column x0 and one
        // coverage value per pixel.
        BraretorRasterizer.Rasterize(pixels, Buffer.Bounds, rule, (y, x0, coverage) =>
        {
            var row = Buffer.GetRow(y).Slice(x0, coverage.Length);
            for (var i = 0; i < coverage.Length; i++)
            {
                // Coverage above 1 is capped, and amounts of 0.001 or less leave the pixel
                // untouched.
                var amount = MathF.Min(coverage[i], 1F) * alpha;
                if (amount > 0.001F) row[i] = Over(row[i], color, amount);
            }
        });
    }

    public void StrokePath(BraretorVectorPath path, BraretorRgba32 color, BraretorStrokeStyle stroke)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The outline is built in drawing space, so the width follows the transform's scale.
        FillPath(BraretorStroker.CreateStrokeOutline(path, stroke ?? BraretorStrokeStyle.Default), color);
    }

    public void DrawLine(Vector2 start, Vector2 end, BraretorRgba32 color, BraretorStrokeStyle stroke) =>
        StrokePath(new BraretorPathBuilder().AddPolygon([start, end], false).Build(), color, stroke);

    /// <summary>Draws an image scaled into a rectangle (in drawing coordinates).</summary>
    public void DrawImage(BraretorImageBuffer image, RectangleF destination)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (destination.Width <= 0 || destination.Height <= 0 || Opacity <= 0) return;
        // Image pixels to drawing space to canvas pixels; the warp needs the inverse.
        var toCanvas = Matrix3x2.CreateScale(destination.Width / image.Width, destination.Height / image.Height)
            * Matrix3x2.CreateTranslation(destination.X, destination.Y) * Transform;
        // A transform that can't be inverted, such as one with zero scale, draws nothing.
        if (!Matrix3x2.Invert(toCanvas, out var inverse)) return;
        var bounds = BraretorAffineParts.MapBounds(new RectangleF(0, 0, image.Width, image.Height), toCanvas);

        // The mapped bounds are widened outward to whole pixels, then clipped to the buffer.
        var area = Rectangle.FromLTRB((int)MathF.Floor(bounds.Left), (int)MathF.Floor(bounds.Top), (int)MathF.Ceiling(bounds.Right), (int)MathF.Ceiling(bounds.Bottom));
        area.Intersect(Buffer.Bounds);
        if (area.IsEmptyArea()) return;
        var opacity = Math.Clamp(Opacity, 0F, 1F);
        // Nearest sampling is used only when the mapping is a pure translation at unit scale. For
        // example, an image drawn at its own size under an identity Transform is copied pixel for
        // pixel.
        var sampling = BraretorAffineParts.IsScaleAndTranslation(toCanvas) && toCanvas.M11 == 1 && toCanvas.M22 == 1
            ? BraretorWarpSampling.Nearest : BraretorWarpSampling.Bilinear;
        for (var y = area.Top; y < area.Bottom; y++)
        {
            var row = Buffer.GetRow(y);
            for (var x = area.Left; x < area.Right; x++)
            {
                // The pixel centre is mapped back into the image, and 0.5 is subtracted so that
                // image pixel centres fall on whole coordinates.
                var p = Vector2.Transform(new Vector2(x + 0.5F, y + 0.5F), inverse) - new Vector2(0.5F);
                // Points outside the image sample as zero, so they are skipped below.
                var sample = BraretorWarp.Sample(image, p.X, p.Y, sampling, Vector4.Zero);
                if (sample.W <= 0.001F) continue;
                // The sample's colour channels are divided by its alpha to recover straight colour
                // in 0..255.
                var colour = new BraretorRgba32(
                    BraretorRgba32.ClampToByte(sample.X / sample.W * 255F), BraretorRgba32.ClampToByte(sample.Y / sample.W * 255F),
                    BraretorRgba32.ClampToByte(sample.Z / sample.W * 255F), 255);
                // The sample's own alpha is scaled by the canvas opacity.
                row[x] = Over(row[x], colour, sample.W * opacity);
            }
        }
    }

    /// <summary>Source-over of an opaque colour at <paramref name="alpha"/> onto a straight-alpha pixel.</summary>
    internal static BraretorRgba32 Over(BraretorRgba32 destination, BraretorRgba32 color, float alpha)
    {
        // At near-full alpha the destination is simply replaced by the opaque colour.
        if (alpha >= 0.999F) return color.WithAlpha(255);
        var da = destination.A / 255F;
        // For example, alpha 0.5 over a pixel with alpha 1 gives outA 1 and keep 0.5, so each
        // channel is an even mix. Over a transparent pixel, keep is 0 and the colour is stored at
        // alpha 0.5.
        var outA = alpha + da * (1 - alpha);
        // Can only happen when both alpha and the destination's alpha are zero. The result is
        // transparent black.
        if (outA <= 0) return default;
        var keep = da * (1 - alpha);
        return new BraretorRgba32(
            BraretorRgba32.ClampToByte((color.R * alpha + destination.R * keep) / outA),
            BraretorRgba32.ClampToByte((color.G * alpha + destination.G * keep) / outA),
            BraretorRgba32.ClampToByte((color.B * alpha + destination.B * keep) / outA),
            BraretorRgba32.ClampToByte(outA * 255F));
    }

    /// <summary>
    /// Deliberately empty, so disposing a canvas never affects the buffer.
    /// </summary>
    public void Dispose()
    {
        // The buffer belongs to the caller; nothing is held here.
    }
}
