namespace Bit.BevTools;

/// <summary>Thresholds a <see cref="BevToolsProfileComparison"/> uses to call a change.</summary>
/// <remarks>
/// A change is called only when it reaches the absolute minimum and exceeds the given fraction of the baseline value.
/// </remarks>
public sealed class BevToolsProfileComparisonOptions
{
    /// <summary>A type's renders must change by more than this fraction of its baseline renders to be called a change (default: 0).</summary>
    public double RenderChangeRatio { get; set; }

    /// <summary>A type's renders must change by at least this many to be called a change (default: 1).</summary>
    public int MinRenderChange { get; set; } = 1;

    /// <summary>A type's render time must change by at least this much, in milliseconds, to be called a change (default: 5).</summary>
    public double MinTimeChangeMs { get; set; } = 5;

    /// <summary>A type's render time must change by more than this fraction of its baseline time to be called a change (default: 0.5 = 50 %).</summary>
    public double TimeChangeRatio { get; set; } = 0.50;

    /// <summary>A type's allocation per render must change by at least this many bytes to be called a change (default: 1024 — whole kilobytes;
    /// smaller changes are not reported).</summary>
    public long MinAllocationChangeBytes { get; set; } = 1024;

    /// <summary>A type's allocation per render must change by more than this fraction of its baseline to be called a change (default: 0.25 = 25 %).</summary>
    public double AllocationChangeRatio { get; set; } = 0.25;
}
