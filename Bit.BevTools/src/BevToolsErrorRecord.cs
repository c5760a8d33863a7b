/*
 * Holds one captured error with its message, template, stack trace, group key and component
 * context; Count and LastSeen change only within this assembly, and BevToolsErrorGroups.Summarize
 * sums Count per Group.
 */
using System;

namespace Bit.BevTools;

public sealed class BevToolsErrorRecord
{
    private string? _sourceLocation;

    public required long Id { get; init; }
    public required DateTimeOffset At { get; init; }
    public required string Source { get; init; }
    public required string ExceptionType { get; init; }
    public required string Message { get; init; }
    public string MessageTemplate { get; init; } = "";
    public string? StackTrace { get; init; }

    // Resolved lazily from the throw site on first read.
    public string? SourceLocation
    {
        // A null result from Resolve is not cached, so a ThrowSite that yields null is asked again
        // on every read.
        get => _sourceLocation ??= ThrowSite?.Resolve();
        init => _sourceLocation = value;
    }
    internal BevToolsThrowSite? ThrowSite { get; init; }
    public string Group { get; init; } = "";
    public long? ComponentInstanceId { get; init; }
    public string? ComponentName { get; init; }
    public long? PrecedingEventId { get; init; }
    public long TimelineEventId { get; set; }
    /// <summary>
    /// Starts at 1 so a record counts as one occurrence before any repeats are added.
    /// </summary>
    public int Count { get; internal set; } = 1;
    public required string Fingerprint { get; init; }
    public DateTimeOffset LastSeen { get; internal set; }
    public string? InnerError { get; init; }
}
