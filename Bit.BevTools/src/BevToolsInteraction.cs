/*
 * Immutable record of one interaction's timing phases and target, with optional handler details
 * and identifiers set at creation.
 */
namespace Bit.BevTools;

public sealed record BevToolsInteraction(
    DateTimeOffset At,
    string Name,
    double DurationMs,
    double InputDelayMs,
    double ProcessingMs,
    double PresentationMs,
    string Target)
{
    public long? HandlerEventId { get; init; }
    public string? HandlerTitle { get; init; }

    public long InteractionId { get; init; }
    /// <summary>
    /// Unlike the other identifiers, this one can be changed after creation, but only within this
    /// assembly.
    /// </summary>
    public long TimelineEventId { get; internal set; }
}
