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

    /// <summary>Rendered because the parent rendered, with no parameter changed.</summary>
    public bool IsWastedRender { get; init; }

    public long? BatchId { get; init; }

    public long? EventId { get; init; }

    public long? AllocatedBytes { get; set; }

    public bool Failed { get; set; }
}
