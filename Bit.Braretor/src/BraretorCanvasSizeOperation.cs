using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Changes the canvas (the size of the image area), filling new areas with a background colour.
/// </summary>
/// <remarks>
/// <para>
/// The new canvas can be given as an absolute size placed with an <see cref="BraretorAnchor"/>, or as
/// margins relative to the current size (<see cref="BraretorCanvasSizeOperation.Margins"/>);
/// negative margins crop instead.
/// </para>
/// <para>
/// Because only translation is involved, the transform of the operation is an offset of the
/// upper-left corner.
/// </para>
/// </remarks>
public sealed class BraretorCanvasSizeOperation : BraretorImageOperation, IBraretorGeometricOperation
{
    /// <summary>
    /// Leaves Size null, which selects margin mode. Margins are not checked here because their
    /// validity depends on the input size, so GetPlacement checks them.
    /// </summary>
    private BraretorCanvasSizeOperation(int left, int top, int right, int bottom, BraretorRgba32 background)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
        Background = background;
    }

    /// <summary>Initializes a new operation producing a canvas of an explicit size.</summary>
    /// <param name="width">The width of the new canvas, in pixels. Must be positive.</param>
    /// <param name="height">The height of the new canvas, in pixels. Must be positive.</param>
    /// <param name="anchor">Where the image is placed on a larger canvas, or which part of a smaller canvas is shown.</param>
    /// <param name="background">The colour used for areas the image does not cover.</param>
    public BraretorCanvasSizeOperation(
        int width,
        int height,
        BraretorAnchor anchor = BraretorAnchor.Center,
        BraretorRgba32 background = default)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "The canvas must be at least one pixel wide.");
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), "The canvas must be at least one pixel high.");
        }

        Size = new Size(width, height);
        Anchor = anchor;
        Background = background;
    }

    /// <summary>
    /// Initializes a new operation that changes the canvas by the given margins, which may be
    /// negative to crop instead of extending.
    /// </summary>
    public static BraretorCanvasSizeOperation Margins(int left, int top, int right, int bottom, BraretorRgba32 background = default)
    {
        return new BraretorCanvasSizeOperation(left, top, right, bottom, background);
    }

    /// <summary>
    /// The size of the new canvas, or <see langword="null"/> when the canvas is specified by margins.
    /// </summary>
	public Size? Size { get; }

    /// <summary>
    /// Where the image is placed on a larger canvas, or which part of a smaller canvas is shown.
    /// Meaningful only when <see cref="Size"/> is not <see langword="null"/>.
    /// </summary>
	public BraretorAnchor Anchor { get; }

    /// <summary>The amount added (or removed, when negative) on the left, in pixels.</summary>
	public int Left { get; }

    /// <summary>The amount added (or removed, when negative) on the top, in pixels.</summary>
	public int Top { get; }

    /// <summary>The amount added (or removed, when negative) on the right, in pixels.</summary>
	public int Right { get; }

    /// <summary>The amount added (or removed, when negative) at the bottom, in pixels.</summary>
	public int Bottom { get; }

    /// <summary>The colour used for the areas the image does not cover.</summary>
	public BraretorRgba32 Background { get; }

    /// <inheritdoc />
	public override string Name => "Canvas size";

    /// <inheritdoc />
	public override bool IsIdentity => Size is null && Left == 0 && Top == 0 && Right == 0 && Bottom == 0;

    /// <summary>
    /// Where the source lands in the result and how big the result is, for a given input size.
    /// </summary>
    /// <exception cref="ArgumentException">Margins leave no canvas of an image this size.</exception>
    public (Rectangle Destination, Size Output) GetPlacement(Size inputSize)
    {
		if (Size is { } explicitSize) {
			return (Anchor.Place(inputSize, explicitSize), explicitSize);
		}
		// The sums are done in long because three ints can overflow: a width of 2,000,000,000 plus
		// a right margin of 500,000,000 would wrap negative in int.
		long outputWidth = inputSize.Width + (long)Left + Right;
        long outputHeight = inputSize.Height + (long)Top + Bottom;
        // Negative margins can consume the whole image. For example, a 100-pixel width with left
        // -60 and right -40 leaves 0.
        if (outputWidth <= 0 || outputHeight <= 0)
        {
            throw new ArgumentException(
                $"Margins of {Left}, {Top}, {Right} and {Bottom} leave no canvas of an image of {inputSize.Width}x{inputSize.Height}.");
        }

        if (outputWidth > int.MaxValue || outputHeight > int.MaxValue)
        {
            throw new ArgumentException(
                $"Margins of {Left}, {Top}, {Right} and {Bottom} make a canvas too large to address.");
        }

        // A negative margin puts the source partly off the canvas, which is what crops. With Left
        // -10, source column 10 lands at result column 0.
        return (new Rectangle(Left, Top, inputSize.Width, inputSize.Height),
            new Size((int)outputWidth, (int)outputHeight));
    }

    /// <inheritdoc />
    public override Size GetOutputSize(Size inputSize) => GetPlacement(inputSize).Output;

    /// <inheritdoc />
    public Matrix3x2? GetTransform(Size inputSize)
    {
        var (destination, _) = GetPlacement(inputSize);
        // Only translation is possible here, because the source is never scaled.
        return Matrix3x2.CreateTranslation(destination.X, destination.Y);
    }

    /// <inheritdoc />
	public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var (destination, output) = GetPlacement(source.Size);
        // An unchanged size and offset need no new buffer.
        if (output == source.Size && destination.Location == Point.Empty)
        {
            return context.CanMutateSource ? source : source.Clone(context.Allocator);
        }

        // The third argument is true exactly when the Fill below is skipped.
        var result = context.Allocate(output.Width, output.Height, Background.A == 0);
        result.Metadata = source.Metadata;

        try
        {
            if (Background.A != 0)
            {
                result.Fill(Background);
            }

            var region = destination;
            // Clipping keeps only the visible part of the source. If the rectangles do not
            // overlap, the region is empty and the result stays background only.
            region.Intersect(new Rectangle(Point.Empty, output));
            for (int y = region.Top; y < region.Bottom; y++)
            {
                // Checks for cancellation on the first row and then every 64 rows.
                if (((y - region.Top) & 63) == 0)
                {
                    context.ThrowIfCancellationRequested();
                }

                // Maps canvas coordinates back to the source. With destination.X -10 and
                // region.Left 0, copying starts at source column 10.
                var sourceRow = source.GetRow(y - destination.Y)[(region.Left - destination.X)..];
                sourceRow[..region.Width].CopyTo(result.GetRow(y)[region.Left..]);
            }

            return result;
        }
        catch
        {
            // Disposes the allocated buffer when the copy fails or is cancelled; the bare throw
            // keeps the original exception.
            result.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
	public override IBraretorImageOperation ForScale(double scale)
    {
        // Math.Round rounds midpoints to even by default, so 2.5 becomes 2.
        static int Scale(int value, double factor) => (int)Math.Round(value * factor);

        if (scale == 1)
        {
            // The operation is immutable, so returning the same instance is sufficient.
            return this;
        }

        // Scaled sizes are clamped to 1 because the public constructor rejects zero. Scaled
        // margins may round to 0, and any resulting empty canvas is only reported by GetPlacement.
        return Size is { } size
            ? new BraretorCanvasSizeOperation(
                Math.Max(1, Scale(size.Width, scale)),
                Math.Max(1, Scale(size.Height, scale)),
                Anchor,
                Background)
            : new BraretorCanvasSizeOperation(
                Scale(Left, scale),
                Scale(Top, scale),
                Scale(Right, scale),
                Scale(Bottom, scale),
                Background);
    }

    /// <inheritdoc />
	public override string ToString()
    {
		return Size is { } size
			? $"CanvasSize({size.Width}x{size.Height}, {Anchor})"
			: $"CanvasSize(margins {Left},{Top},{Right},{Bottom})";
    }
}
