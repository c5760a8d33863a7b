using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// Additional outcome or provenance metadata about how the response was produced.
/// Optional and provider-specific. Apps must not assume a fixed set of keys.
/// </summary>
public sealed record BitAiMetadataEvent : BitAiEvent
{
    /// <summary>
    /// Initializes a new instance of <see cref="BitAiMetadataEvent"/>.
    /// </summary>
    /// <param name="metadata">The generation metadata.</param>
    [JsonConstructor]
    public BitAiMetadataEvent(BitAiGenerationMetadata metadata)
    {
        // A null metadata object throws, so Metadata is never null. Its keys are still
        // provider-specific, and this check says nothing about their contents.
        ArgumentNullException.ThrowIfNull(metadata);
        Metadata = metadata;
    }

    /// <summary>
    /// The generation metadata.
    /// </summary>
    [JsonPropertyName("data")]
    [JsonPropertyOrder(4)]
    public BitAiGenerationMetadata Metadata { get; }

    /// <inheritdoc />
    public override string Type => "metadata";
}
