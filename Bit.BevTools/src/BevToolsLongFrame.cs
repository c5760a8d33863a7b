namespace Bit.BevTools;

/// <summary>A long animation frame, with the scripts that overlapped it.</summary>
/// <param name="At">The frame's start time.</param>
/// <param name="DurationMs">The frame's wall time.</param>
/// <param name="BlockingMs">The blocking part of the frame's duration — the janky part.</param>
/// <param name="Scripts">The script entries that contributed to the frame.</param>
public sealed record BevToolsLongFrame(DateTimeOffset At, double DurationMs, double BlockingMs, IReadOnlyList<BevToolsFrameScript> Scripts)
{
    /// <summary>The expensive scripts running during the frame that aren't BevTools' own code. Empty when there are none.</summary>
    public IReadOnlyList<string> During { get; init; } = Array.Empty<string>();

    /// <summary>The <see cref="BevToolsEvent.Id"/> of the event the frame began after, if any.</summary>
    public long? TriggerEventId { get; init; }

    /// <summary>The script work during the frame that BevTools' own code accounts for; 0 when none overlaps.</summary>
    public double OwnMs { get; init; }

    /// <summary><c>true</c> when <see cref="OwnMs"/> is only a lower bound rather than an exact figure.</summary>
    public bool OwnMsIsLowerBound { get; init; }

    /// <summary>Whether BevTools' own script work accounts for at least half of the frame's length.</summary>
    public bool IsMostlyBevTools => OwnMs > 0 && OwnMs >= DurationMs / 2;

    /// <summary>The id of the timeline record for this frame where one exists; 0 otherwise.</summary>
    public long TimelineEventId { get; internal set; }
}

/// <summary>One long frame's payload as reported by the browser-side recorder.</summary>
public sealed class BevToolsLongFramePayload
{
    /// <summary>
    /// How long before the report the frame started, in milliseconds; the receiver subtracts it
    /// from its own clock to get At.
    /// </summary>
    public double AgeMs { get; set; }
    public double DurationMs { get; set; }
    public double BlockingMs { get; set; }
    /// <summary>
    /// No default, so this may be null when the browser omits it; readers should treat null as no
    /// scripts.
    /// </summary>
    public BevToolsFrameScript[] Scripts { get; set; }
}
