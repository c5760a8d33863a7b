namespace Bit.BevTools;

/// <summary>One recorded JS interop call.</summary>
public sealed class BevToolsJsInteropRecord
{
    public required long Id { get; init; }

    public required DateTimeOffset At { get; init; }

    public required BevToolsJsInteropDirection Direction { get; init; }

    public required string Identifier { get; init; }

    /// <summary>
    /// May be null, because a record can exist without a measured duration.
    /// </summary>
    public double? DurationMs { get; set; }

    /// <summary>
    /// Summed duration across all <see cref="CallCount"/> underlying calls.
    /// </summary>
    public double? TotalDurationMs { get; set; }

    public string? Error { get; set; }

    public int ArgumentCount { get; init; }

    /// <summary>Type names of the arguments.</summary>
    public string? ArgumentTypes { get; init; }

    public string? ResultType { get; init; }

    /// <summary>
    /// The component that issued the call, when it could be resolved.
    /// </summary>
    public long? ComponentInstanceId { get; init; }

    public string? ComponentName { get; init; }

    public bool IsModuleCall { get; init; }

    public bool IsSync { get; init; }

    /// <summary>Calls folded into this one; 1 means not folded.</summary>
    public int CallCount { get; init; } = 1;

    /// <summary>
    /// Starts true and stays so unless set otherwise, so a record without an outcome counts as
    /// succeeded.
    /// </summary>
    public bool Succeeded { get; set; } = true;

    public long TimelineEventId { get; set; }

    internal long StartTicks { get; init; }
}
