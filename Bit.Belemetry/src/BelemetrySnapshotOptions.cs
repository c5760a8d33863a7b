using System;

namespace Bit.Belemetry;

/// <summary>
/// Bounds snapshots of activity arguments and exception objects.
/// </summary>
public sealed class BelemetrySnapshotOptions
{
    /// <summary>
    /// Gets the maximum snapshot object nesting depth; -1 disables the limit.
    /// Depth 0 allows the top-level object itself.
    /// </summary>
    public int MaxDepth { get; set; } = 6;

    /// <summary>
    /// Gets the maximum entries retained for any one dictionary, collection, or
    /// exception data object. -1 disables the limit.
    /// </summary>
    public int MaxItems { get; set; } = 50;

    /// <summary>
    /// Gets the maximum Unicode scalar values retained for each snapshot string;
    /// -1 disables the limit.
    /// </summary>
    public int MaxStringLength { get; set; } = 1_024;

    /// <summary>
    /// Gets the maximum serialized bytes per activity snapshot or exception
    /// object; 0 disables a snapshot, negative values disable the limit.
    /// </summary>
    public int MaxBytes { get; set; } = 32_768;

    /// <summary>
    /// Gets the wall-clock budget for each bounded snapshot or
    /// exception-object call. <see cref="TimeSpan.Zero"/> and
    /// <see cref="System.Threading.Timeout.InfiniteTimeSpan"/> disable the limit.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The limits above use different "unlimited" markers. MaxDepth, MaxItems and MaxStringLength
    /// use -1. MaxBytes treats 0 as "no snapshot" and any negative value as unlimited. Timeout
    /// treats Zero and InfiniteTimeSpan as unlimited.
    /// </summary>
    private int maxActivityValueBytes = 10;
}
