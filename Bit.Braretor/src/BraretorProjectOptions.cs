namespace Bit.Braretor;

/// <summary>Options for <see cref="BraretorProject.LoadAsync(Stream,BraretorProjectOptions?,CancellationToken)"/> and
/// <see cref="BraretorProject.SaveAsync(Stream,BraretorImageBuffer,BraretorImageDocument,BraretorProjectOptions?,CancellationToken)"/>.</summary>
public sealed record BraretorProjectOptions
{
    /// <summary>The options used when none are given.</summary>
    public static BraretorProjectOptions Default { get; } = new BraretorProjectOptions();

    /// <summary>Settings for the document in the project.</summary>
    public BraretorJsonOptions? Json { get; }

    /// <summary>Pixel and color limits both the picture and the others are read under.</summary>
    public BraretorImageLimits Limits { get; init; } = BraretorImageLimits.Default;

    /// <summary>The most pixels all the project's pictures together may hold, or
    /// <c>null</c> for none of their own — the per-image limit still holds. The
    /// unpack limit already stops hostile bytes at a gigabyte; this states what the
    /// caller is willing to hold otherwise, since output on disk is far smaller than
    /// the images it makes.</summary>
    public long? MaxTotalPixels { get; init; }

    // Four times what the per-image limit allows, or the largest count there is for
    // a limit whose product would overflow.
    internal long TotalPixelLimit
    {
        // For example, a MaxPixels of 100000000 gives 400000000. A MaxPixels above long.MaxValue /
        // 4 gives long.MaxValue, so the multiplication cannot overflow.
        get
        {
            if (MaxTotalPixels is long stated)
                return stated;

            return Limits.MaxPixels <= long.MaxValue / 4 ? Limits.MaxPixels * 4 : long.MaxValue;
        }
    }

    /// <summary>Where every picture <see cref="BraretorProject.LoadAsync(Stream,BraretorProjectOptions?,CancellationToken)"/>
    /// makes is rented from — back to the pool when released, which a session
    /// does for every picture a recipe leaves behind it.</summary>
    public IBraretorPixelAllocator? Allocator { get; init; }

    /// <summary>What is kept of the picture the session arrived with when the
    /// project is saved.</summary>
    public BraretorMetadataPolicy OriginalMetadata { get; }

    /// <summary>The most files the project may hold; a man-made one has a few.</summary>
    public int MaxEntries { get; } = 1024;

    /// <summary>The most bytes the project may unpack to.</summary>
    public long MaxUnpackedBytes { get; } = 1073741824;

    /// <summary>Compression effort for the images the project stores.</summary>
    public int PngCompressionLevel { get; } = 6;
}
