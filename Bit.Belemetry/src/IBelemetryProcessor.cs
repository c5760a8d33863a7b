namespace Bit.Belemetry;

/// <summary>
/// Optional processor that can observe and mutate telemetry before it reaches the exporter pipeline.
/// Return <see langword="false"/> from any callback to drop the item.
/// </summary>
public interface IBelemetryProcessor
{
    /// <summary>
    /// Each callback defaults to keeping the item, so an implementation overrides only the kinds it
    /// cares about.
    /// </summary>
    bool OnSpan(BelemetrySpan span) => true;

    bool OnLog(BelemetryLogRecord log) => true;

    bool OnMetric(BelemetryMetric metric) => true;
}
