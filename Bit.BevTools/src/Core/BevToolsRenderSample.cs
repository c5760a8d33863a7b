namespace Bit.BevTools;

/// <summary>One render of one component.</summary>
public sealed class BevToolsRenderSample
{
    public DateTimeOffset At { get; init; }

    internal long StartTicks { get; init; }

    public double DurationMs { get; set; }

    public BevToolsRenderCause Cause { get; init; }

    public string? CauseDetail { get; init; }

    public IReadOnlyList<string>? ChangedParameters { get; init; }

    /// <summary>The component's fields whose values changed since the render before.</summary>
    public IReadOnlyList<string>? ChangedState { get; init; }

    /// <summary>Whether the parameters were compared with the render before, so an empty <see cref="ChangedParameters"/> means none changed.</summary>
    public bool ParametersCompared { get; init; }

    /// <summary>Rendered because the parent rendered, with no parameter changed.</summary>
    public bool IsWastedRender { get; init; }

    /// <summary>The render batch (a timeline event) the render went out in; 0 when none was open.</summary>
    public long BatchId { get; init; }

    /// <summary>The UI event or navigation the render followed; 0 when none.</summary>
    public long EventId { get; init; }

    public long? AllocatedBytes { get; set; }

    public bool Failed { get; set; }
}
