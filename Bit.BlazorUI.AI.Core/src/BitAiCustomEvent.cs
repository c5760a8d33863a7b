using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// An application-defined extension event with a namespaced <see cref="Name"/> and opaque <see cref="Data"/>.
/// Apps must ignore unrecognised custom events they do not support.
/// No core framework semantics are defined; meaning is entirely app-defined.
/// </summary>
public sealed record BitAiCustomEvent : BitAiEvent
{
    /// <summary>
    /// Initializes a new instance of <see cref="BitAiCustomEvent"/>.
    /// </summary>
    /// <param name="name">The namespaced event name (e.g. <c>"myapp.my-event"</c>).</param>
    /// <param name="data">
    /// Optional opaque payload data. Must serialize cleanly via <see cref="System.Text.Json.JsonSerializer"/>.
    /// </param>
    [JsonConstructor]
    public BitAiCustomEvent(string name, object? data = null)
    {
        // Only the name is validated: null, empty or whitespace names throw. Data may be null and
        // its shape is never checked here. Serialization problems with Data therefore appear only
        // when the event is written, not when it is constructed.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        Data = data;
    }

    /// <summary>
    /// The namespaced event name (e.g. <c>"myapp.my-event"</c>).
    /// </summary>
    [JsonPropertyName("name")]
    [JsonPropertyOrder(4)]
    public string Name { get; }

    /// <summary>
    /// Opaque payload data whose shape is defined by the application's server and UI surface.
    /// Must serialize cleanly via <see cref="System.Text.Json.JsonSerializer"/>.
    /// </summary>
    [JsonPropertyName("data")]
    [JsonPropertyOrder(5)]
    public object? Data { get; }

    /// <inheritdoc />
    public override string Type => "custom";
}
