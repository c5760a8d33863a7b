namespace Bit.Braretor;

/// <summary>
/// Rotates and mirrors the image according to its EXIF orientation tag, then resets the tag to
/// <see cref="BraretorOrientation.Normal"/>.
/// </summary>
public sealed class BraretorAutoOrientOperation : BraretorImageOperation
{
    /// <summary>The shared instance. The operation has no parameters, so sharing is safe.</summary>
	public static BraretorAutoOrientOperation Instance { get; } = new();

    /// <inheritdoc />
	public override string Name => "Auto orient";

    /// <inheritdoc />
	public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        // A missing tag or missing metadata counts as Normal, so such images take the no-op path.
        var orientation = source.Metadata?.Exif?.Orientation ?? BraretorOrientation.Normal;
        // A zero orientation value is handled like Normal: nothing is rotated.
        if (orientation == 0 || orientation == BraretorOrientation.Normal)
        {
            // The source itself is returned only when the caller allows mutation; otherwise a copy
            // keeps the result from aliasing the caller's buffer.
            return context.CanMutateSource ? source : source.Clone(context.Allocator);
        }

        var oriented = new BraretorOrientationOperation(orientation).Apply(source, context);
        var metadata = oriented.Metadata;
        if (metadata is not null)
        {
            // The tag is reset so that a reader honouring it does not rotate the already upright
            // pixels a second time.
            oriented.Metadata = metadata.WithOrientation(BraretorOrientation.Normal);
        }

        return oriented;
    }
}
