namespace Bit.Belemetry;

/// <summary>
/// Selects the set of metric points to export. A delta export only includes the sum and histogram points
/// whose collection window has something to report, so an idle counter/histogram is omitted from the batch
/// rather than shipping a point of all zeros and epoch timestamps at every cadence. Gauges are an
/// instantaneous reading and are always exported.
/// </summary>
internal static class BelemetryOtlpMetricPoints
{
    /// <param name="metric">The metric to select points from.</param>
    /// <param name="temporality">The export temporality.</param>
    public static List<BelemetryMetricPoint> Select(BelemetryMetric metric, BelemetryMetricTemporality temporality)
    {
        // Points updated since the last export are kept even at value 0.
        return temporality == BelemetryMetricTemporality.Delta && metric.Type != BelemetryMetricType.Gauge
            ? [.. metric.Points.Where(p => p.HasDeltaUpdate || (metric.Type == BelemetryMetricType.Sum && (p.DeltaValue != 0 || p.DeltaLongValue != 0)))]
            : metric.Points;
    }
}
