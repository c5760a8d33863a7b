using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>
/// Content part that carries arbitrary consumer-defined JSON data that does not fit the standard part kinds.
/// Optionally carries <see cref="Text"/> for model context generation.
/// </summary>
public sealed class BitAiCustomJsonPart : BitAiMessagePart, IBitAiTextualPart
{
    /// <summary>Creates a custom part with the given <paramref name="kind"/> and <paramref name="data"/>.</summary>
    public BitAiCustomJsonPart(string kind, JsonElement data, string? partId = null) : base(partId)
    {
        // The consumer-supplied kind becomes the serialization discriminator, so it cannot be
        // blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        Kind = kind;
        Data = data;
    }

    /// <inheritdoc/>
    /// <remarks>Overrides the base abstract string <see cref="Kind"/> with the consumer-supplied value.</remarks>
    public override string Kind { get; }

    /// <summary>The consumer-specific JSON payload.</summary>
    public JsonElement Data { get; }

    /// <summary>Optional plain-text representation of this part for model context generation. <c>null</c> means no text.</summary>
    public string? Text { get; set; }
}
