/*
 * Bundles the settings an image operation runs with, filling defaults for anything not given, and
 * offers helpers that allocate buffers under its limits, check cancellation and report clamped
 * progress. Instances never change; the With methods hand back a context that differs in one
 * setting.
 */
namespace Bit.Braretor;

/// <summary>
/// What an operation runs with: where its buffers come from, the limits, cancellation, progress,
/// whether it may overwrite its source and how many threads it may use.
/// </summary>
public sealed class BraretorOperationContext
{
    public BraretorOperationContext(
        IBraretorPixelAllocator? allocator = null,
        BraretorImageLimits? limits = null,
        CancellationToken cancellationToken = default,
        IProgress<double>? progress = null,
        bool canMutateSource = false,
        int? maxDegreeOfParallelism = null)
    {
        // A null allocator falls back to the shared pooled allocator and null limits to the
        // default limits, so neither property is ever null.
        Allocator = allocator ?? BraretorPooledPixelAllocator.Shared;
        Limits = limits ?? BraretorImageLimits.Default;
        CancellationToken = cancellationToken;
        Progress = progress;
        CanMutateSource = canMutateSource;
        // Null means one thread per processor; zero or negative values become 1, so callers can
        // use it as a count without checking.
        MaxDegreeOfParallelism = Math.Max(1, maxDegreeOfParallelism ?? Environment.ProcessorCount);
    }

    public static BraretorOperationContext Default { get; } = new();

    public IBraretorPixelAllocator Allocator { get; }

    public BraretorImageLimits Limits { get; }

    public CancellationToken CancellationToken { get; }

    public IProgress<double>? Progress { get; }

    public bool CanMutateSource { get; }

    public int MaxDegreeOfParallelism { get; }

    public BraretorImageBuffer Allocate(int width, int height, bool initialize = false) =>
        BraretorImageBuffer.Create(width, height, Allocator, initialize, Limits);

    public void ThrowIfCancellationRequested() => CancellationToken.ThrowIfCancellationRequested();

    /// <summary>
    /// Values outside 0..1 are clamped (1.3 reports 1), and nothing happens when no progress sink
    /// was given.
    /// </summary>
    public void ReportProgress(double value) => Progress?.Report(Math.Clamp(value, 0d, 1d));

    /// <summary>
    /// Returns this same instance when the flag already matches, whereas WithParallelism always
    /// builds a new context.
    /// </summary>
    public BraretorOperationContext WithMutation(bool canMutateSource) =>
        canMutateSource == CanMutateSource ? this : new(Allocator, Limits, CancellationToken, Progress, canMutateSource, MaxDegreeOfParallelism);

    public BraretorOperationContext WithParallelism(int maxDegreeOfParallelism) =>
        new(Allocator, Limits, CancellationToken, Progress, CanMutateSource, maxDegreeOfParallelism);

    public BraretorOperationContext WithProgress(IProgress<double>? progress) =>
        ReferenceEquals(progress, Progress) ? this : new(Allocator, Limits, CancellationToken, progress, CanMutateSource, MaxDegreeOfParallelism);
}
