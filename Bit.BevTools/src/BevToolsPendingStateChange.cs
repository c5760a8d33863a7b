/*
 * A positional record grouping one state change with its detail, time, optional trigger event id,
 * snapshot and error.
 */
namespace Bit.BevTools;

internal sealed record BevToolsPendingStateChange
(
    BevToolsStateChangeInfo Info,
    string Detail,
    DateTimeOffset At,
    long? TriggerEventId,
    Dictionary<string, string> Snapshot,
    string Error
);
