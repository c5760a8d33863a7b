using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Bit.Braretor;

/// <summary>Configures optimization and execution of an image pipeline.</summary>
public sealed record BraretorPipelineExecutionOptions
{
    /// <summary>Gets the default static configuration of a pipeline.</summary>
    public static BraretorPipelineExecutionOptions Default { get; } = new();

    /// <summary>Gets or initializes the buffer allocator, using <see cref="BraretorPooledPixelAllocator.Shared" /> as the default value.</summary>
    public IBraretorPixelAllocator Allocator { get; init; } = BraretorPooledPixelAllocator.Shared;

    /// <summary>Gets or initializes image limits for intermediate computations.</summary>
    public BraretorImageLimits Limits { get; init; } = BraretorImageLimits.Default;

    /// <summary>Gets or initializes a cancellation token that is selected during execution.</summary>
    public CancellationToken CancellationToken { get; init; }

    /// <summary>Gets or initializes a cumulative progress status.</summary>
    public IProgress<double>? Progress { get; init; }

    /// <summary>Gets or initializes a value that specifies whether completely redundant transformations are removed. This property is <c>true</c> by default.</summary>
    public bool Optimize { get; init; } = true;

    /// <summary>
    /// Gets or initializes the maximum number of tasks that can be created and run at the same time within a single process.
    /// Set it to <see langword="null" /> to use the value that equals to the number of logical processors.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value" /> is less than 1.</exception>
    public int? MaxDegreeOfParallelism
    {
        get;
        // Null means one task per logical processor; zero or a negative value throws, so a stored
        // value is either null or at least 1.
        init => field = value is null or >= 1 ? value : throw new ArgumentOutOfRangeException(nameof(MaxDegreeOfParallelism), "At least one thread is needed.");
    }

    /// <summary>Gets a value that specifies whether the operation for a large image yields back control to the user between sequential steps. This property is <c>true</c> by default.</summary>
    public bool YieldBetweenOperations { get; } = true;

    /// <summary>Gets a task to execute when the operation yields back control to the user between sequential steps before the next step.</summary>
    public Func<ValueTask>? YieldCallback { get; } = DefaultYield;

    /// <summary>
    /// A null callback falls back to DefaultYield, so callers can await this without checking for a
    /// callback.
    /// </summary>
    internal ValueTask Yield()
        => YieldCallback?.Invoke() ?? DefaultYield();

    /// <summary>
    /// Task.Yield makes the rest of the awaiting method run as a queued continuation instead of
    /// inline, letting other work run before the next step.
    /// </summary>
    private static async ValueTask DefaultYield() => await Task.Yield();
}
