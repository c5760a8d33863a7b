/*
 * A flag set of signal types; All equals 7, covering the three single bits.
 */
namespace Bit.Belemetry;

[Flags]
public enum BelemetrySignals
{
    None = 0,
    Traces = 1 << 0,
    Logs = 1 << 1,
    Metrics = 1 << 2,
    All = Traces | Logs | Metrics
}
