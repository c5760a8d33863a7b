/*
 * Settable display state for a profiler view: grouping, baseline and disposed-item toggles, an
 * optional selected batch and event, and a compared profile with its file, result or error.
 */
namespace Bit.BevTools;

internal sealed class BevToolsProfilerView
{
    /// <summary>
    /// Built once with "total" and has no setter, so the same sort instance lives as long as the
    /// view.
    /// </summary>
    public BevToolsSortState Sorting { get; } = new("total");

    public bool ByType { get; set; }

    public bool SinceBaseline { get; set; }

    public bool IncludeDisposed { get; set; }

    public long? BatchId { get; set; }

    public long? BatchEventId { get; set; }

    public bool BatchOnTimeAxis { get; set; }

    public bool ShowRoutes { get; set; }

    public BevToolsRenderProfile? ComparedProfile { get; set; }

    public string? ComparedFile { get; set; }

    public BevToolsProfileComparisonResult? Comparison { get; set; }

    public string? ComparisonError { get; set; }
}
