/*
 * Bundles one required resource with its spans, logs and metrics; IsEmpty is true only when all
 * three lists are empty.
 */
namespace Bit.Belemetry;

public sealed class BelemetryBatch
{
    public BelemetryBatch(BelemetryResource resource, IReadOnlyList<BelemetrySpan>? spans = null,
        IReadOnlyList<BelemetryLogRecord>? logs = null, IReadOnlyList<BelemetryMetric>? metrics = null)
    {
        ArgumentNullException.ThrowIfNull(resource);
        Resource = resource;
        // Null lists become empty so that callers can read Count without null checks.
        Spans = spans ?? [];
        Logs = logs ?? [];
        Metrics = metrics ?? [];
    }

    public BelemetryResource Resource { get; }
    public IReadOnlyList<BelemetrySpan> Spans { get; }
    public IReadOnlyList<BelemetryLogRecord> Logs { get; }
    public IReadOnlyList<BelemetryMetric> Metrics { get; }
    public bool IsEmpty => Spans.Count == 0 && Logs.Count == 0 && Metrics.Count == 0;
}
