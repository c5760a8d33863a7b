/*
 * The result of one snapshot capture attempt, including the timeout and exclusion cases.
 */
namespace Bit.Belemetry;

public enum BelemetrySnapshotStatus
{
    Captured,
    Empty,
    Failed,
    TimedOut,
    Excluded
}
