/*
 * The kinds of metric data point: gauge, sum, or histogram.
 */
namespace Bit.Belemetry;

public enum BelemetryMetricType
{
    Gauge,
    Sum,
    Histogram
}
