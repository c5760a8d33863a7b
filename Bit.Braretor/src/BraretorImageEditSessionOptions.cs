using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace Bit.Braretor;

/// <summary>
/// Settings read by an editing session. The service properties have no default, so they start out
/// null.
/// </summary>
public sealed class BraretorImageEditSessionOptions
{
    private int? maximumDegreeOfParallelism;

    /// <summary>Allocates the pixel buffers of a <see cref="BraretorImageEditSession"/>.</summary>
    public IBraretorPixelAllocator Allocator { get; set; } = null!;

    /// <summary>The most threads the session's work may use, or <see langword="null"/> when none is set.</summary>
    public int? MaxDegreeOfParallelism
    {
        get => maximumDegreeOfParallelism;
        set
        {
            // A null value does not match the pattern, so it clears the limit. Only zero and
            // negative counts throw.
            if (value is < 1)
                throw new ArgumentOutOfRangeException(nameof(MaxDegreeOfParallelism), "At least one thread is needed.");

            maximumDegreeOfParallelism = value;
        }
    }

    public BraretorImageLimits Limits { get; set; } = null!;

    /// <summary>Supplies the glyphs of text the session draws.</summary>
    public IBraretorTextRasterizer TextRasterizer { get; set; } = null!;

    /// <summary>The longest side of the proxies the session composites; <c>2048</c> by default.</summary>
    /// <value>A number of pixels.</value>
    public int MaxProxyDimension { get; set; } = 2048;

    /// <summary>How many snapshots <see cref="BraretorImageEditSession"/>'s undo/redo history keeps; <c>100</c> by default.</summary>
    public int MaxHistoryDepth { get; set; } = 100;

    /// <summary>Shrinks a <see cref="BraretorImageBuffer"/> to a given size, for the session's proxies.</summary>
    internal Func<BraretorImageBuffer, Size, CancellationToken, ValueTask<BraretorImageBuffer>>? ProxyScaler { get; set; }
}
