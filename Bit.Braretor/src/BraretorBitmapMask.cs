namespace Bit.Braretor;

/// <summary>
/// A selection given by an image you already have: wherever the image is
/// bright the document is chosen, wherever it is dark it is not. This is the same
/// relationship a layer mask has to its layer, with the bitmap's brightness in
/// place of the alpha.
/// </summary>
/// <remarks>
/// <para>
/// The image is held, not copied. Two masks that read the same
/// <see cref="BraretorImageBuffer"/> read the same pixels, and neither owns them;
/// this mask never disposes the image, so dispose the image only after
/// every operation that uses this mask has finished with it.
/// </para>
/// </remarks>
public sealed record BraretorBitmapMask : BraretorMask
{
    private readonly BraretorImageBuffer m_image;
    private readonly BraretorMaskChannel m_channel;

    /// <summary>
    /// Use a loaded image as a mask. <paramref name="Image"/> is held, not
    /// copied, and is never disposed here.
    /// </summary>
    public BraretorBitmapMask(BraretorImageBuffer Image)
    {
        // A null image is rejected here so RenderCoverage can read Image without checking it; the
        // channel defaults to the enum's zero value unless set by the initializer.
        m_image = Image ?? throw new ArgumentNullException(nameof(Image));
    }

    /// <summary>The loaded image this mask reads.</summary>
    public BraretorImageBuffer Image => m_image;

    /// <summary>
    /// Whether brightness or the image's own transparency decides how selected
    /// each pixel is.
    /// </summary>
    public BraretorMaskChannel Channel { get => m_channel; init => m_channel = value; }

    /// <inheritdoc/>
    public override string Kind => "Bitmap";

    private protected override bool DrawsWindows => true;

    // Coverage is the image itself, which the mask does not own and may have
    // changed since the mask was built; render it fresh rather than keep a copy
    // beside the one the source provides.
    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        // Checked before every render because the image is held, not owned, and may be disposed
        // between renders.
        if (Image.IsDisposed)
        {
            throw new ObjectDisposedException(nameof(Image), "The image this mask reads has been disposed.");
        }

        // Any channel other than Luminance reads the alpha channel.
        using var whole = Channel == BraretorMaskChannel.Luminance
            ? BraretorMaskBuffer.FromLuminance(Image, context.Operation.Allocator)
            : BraretorMaskBuffer.FromAlpha(Image, context.Operation.Allocator);

        // Resample only when the image and the canvas differ in size.
        if (whole.Size == context.Size)
        {
            CopyWindow(whole, target, context.Window);
            return;
        }

        // The whole image is resampled to the canvas size before the window is cut out, so the
        // window always indexes canvas coordinates, never image coordinates.
        using var resized = whole.Resize(context.Size.Width, context.Size.Height, context.Operation.Allocator);
        CopyWindow(resized, target, context.Window);
    }

    private static void CopyWindow(BraretorMaskBuffer whole, BraretorMaskBuffer target, System.Drawing.Rectangle window)
    {
        // Window rows map to target rows starting at zero, so the target is sized to the window,
        // not the canvas.
        for (var row = 0; row < window.Height; row++)
        {
            var source = whole.GetRow(window.Top + row);
            // Assumes the window lies inside the canvas; a window reaching past the edge fails in
            // Slice.
            source.Slice(window.Left, window.Width).CopyTo(target.GetRow(row));
        }
    }
}
