using System.Drawing;

namespace Bit.Braretor;

/// <summary>
/// Options for probing or decoding an image. The defaults apply <see cref="BraretorImageLimits.Default"/>,
/// which is what callers handling untrusted uploads should use.
/// </summary>
public sealed record BraretorDecodeOptions
{
    /// <summary>The defaults, including the standard request bounds.</summary>
    public static BraretorDecodeOptions Default { get; } = new();

    /// <summary>Bounds that are enforced before pixel memory is allocated.</summary>
    public BraretorImageLimits? Limits { get; init; } = BraretorImageLimits.Default;

    /// <summary>Apply the EXIF Orientation tag when decoding.</summary>
    public bool AutoOrient { get; init; } = true;

    /// <summary>Parse EXIF/XMP/ICC metadata into the image.</summary>
    public bool ReadMetadata { get; init; } = true;

    /// <summary>The size the decoded image is bounded to, if any.</summary>
    public Size? MaxSize { get; }

    /// <summary>
    /// The original name of the file as the caller supplied it. It is untrusted,
    /// so it needs sanitising before it is echoed into a response.
    /// </summary>
    public string? FileName { get; init; }

    /// <summary>
    /// The most threads decoding runs on. <see langword="null" /> leaves it unbounded.
    /// </summary>
    public int? MaxDegreeOfParallelism
    {
        get;
        init
        {
            // A null value fails the pattern, so it passes through and leaves parallelism
            // unbounded; zero and negative counts are rejected.
            if (value is < 1)
                throw new ArgumentOutOfRangeException(nameof(MaxDegreeOfParallelism), "At least one thread is needed.");
            field = value;
        }
    }
}
