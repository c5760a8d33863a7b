namespace Bit.BlazorUI;

/// <summary>
/// Signals that a content part has completed. No more deltas will arrive for this <see cref="PartId"/>.
/// </summary>
public sealed record BitAiPartCompletedEvent : BitAiPartScopedEvent
{
    /// <inheritdoc />
    public override string Type => "part.completed";
}
