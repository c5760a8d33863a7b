/*
 * Metric temporality values start at 1, so a default zero matches no named member.
 */
namespace Bit.Belemetry;

public enum BelemetryMetricTemporality
{

    Delta = 1,
    Cumulative = 2
}
