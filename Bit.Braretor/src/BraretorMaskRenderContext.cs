using System;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// What the <see cref="BraretorMask"/>s inside a pipeline need to know to turn themselves into a coverage map.
/// </summary>
public sealed class BraretorMaskRenderContext
{
    internal BraretorMaskRenderContext(Size size, BraretorImageBuffer? source, BraretorOperationContext operation, BraretorMaskUnits units, Rectangle window)
    {
        Size = size;
        Source = source;
        Operation = operation;
        // Relative units run from 0 to 1 across the image, so they are scaled by its pixel size.
        ToPixels = units == BraretorMaskUnits.Relative
            ? Matrix3x2.CreateScale(size.Width, size.Height)
            : Matrix3x2.Identity;
        Window = window;
    }

    /// <summary>
    /// The size of the mask's coverage map, which is the size of the image the masked operation runs on.
    /// </summary>
    public Size Size { get; }

    /// <summary>
    /// The image being operated on, which a content mask reads. <see langword="null"/> when the mask is rendered on
    /// its own, without an image - which only works for a mask whose content does not depend on one.
    /// </summary>
    public BraretorImageBuffer? Source { get; }

    /// <summary>
    /// The context the rendering runs with.
    /// </summary>
    public BraretorOperationContext Operation { get; }

    /// <summary>
    /// Turns coordinates written in the <see cref="BraretorMaskUnits.Relative"/> space into pixel coordinates.
    /// </summary>
    public Matrix3x2 ToPixels { get; }

    /// <summary>
    /// The area the mask is being rendered for - pixels outside it will never be looked at.
    /// </summary>
    internal Rectangle Window { get; }

    /// <summary>
    /// Throws with advice instead of returning null, so content masks fail clearly when rendered
    /// without an image.
    /// </summary>
    internal BraretorImageBuffer RequireSource(string kind) =>
        Source ?? throw new InvalidOperationException(
            $"A {kind} mask selects pixels by their content, so it can only be rendered for an image. " +
            "Pass the image to BraretorMask.Render, or apply the mask through a pipeline.");
}
