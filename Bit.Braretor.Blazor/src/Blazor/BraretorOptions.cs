namespace Bit.Braretor.Blazor;

/// <summary>Settings shared by the editor services that <c>AddBitBraretorServices</c> registers.</summary>
public sealed class BraretorOptions
{
    /// <summary>Where pixel buffers come from; the shared pool when null.</summary>
    public IBraretorPixelAllocator? Allocator { get; set; }

    /// <summary>The size limits applied to decoding and editing.</summary>
    public BraretorImageLimits Limits { get; set; } = BraretorImageLimits.Default;

    /// <summary>The parallelism of pixel operations; the runtime's choice when null.</summary>
    public int? MaxDegreeOfParallelism { get; set; }

    /// <summary>The longest side of the interactive preview; 2048 when null.</summary>
    public int? MaxInteractiveDimension { get; set; }

    /// <summary>The largest encoded source file accepted (50 MB by default).</summary>
    public long MaxSourceBytes { get; set; } = 50L * 1024 * 1024;
}
