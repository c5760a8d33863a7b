using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// A typed event from an AI response stream, serialized through <see cref="BitAiEventJsonConverter"/>.
/// </summary>
[JsonConverter(typeof(BitAiEventJsonConverter))]
public abstract record BitAiEvent
{
    /// <summary>Creates an event. <see cref="Timestamp"/> defaults to the current UTC time.</summary>
    protected BitAiEvent()
    {
        // Set here, before any derived constructor runs, so every event gets a UTC creation time;
        // an object initializer still overrides it afterwards, because init setters run after the
        // constructor.
        Timestamp = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The wire <c>"type"</c> of this event (e.g. <c>"artifact.created"</c> — see
    /// <see cref="BitAiArtifactCreatedEvent"/>).
    /// </summary>
    public abstract string Type { get; }

    /// <summary>When the event occurred; <see cref="DateTimeOffset.UtcNow"/> by default.</summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// The message this event belongs to, when known.
    /// </summary>
    public string? MessageId { get; init; }
}
