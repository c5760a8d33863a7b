/*
 * Represents an artifact kind as a non-blank string rather than a closed set, with predefined
 * values for common kinds and an implicit conversion from any string. Equality, the operators and
 * hashing all compare Value ordinally ignoring case, so "HTML" equals Html and both land in the
 * same hash bucket.
 */
namespace Bit.BlazorUI;

/// <summary>
/// A small open-ended kind identifier, not a fixed enum. This allows consumer applications
/// to add unlimited artifact kinds (e.g. <c>"diff"</c>, <c>"slide"</c>, <c>"voice"</c>) without
/// touching this library.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(BitAiArtifactKindJsonConverter))]
public readonly struct BitAiArtifactKind : IEquatable<BitAiArtifactKind>
{
    public BitAiArtifactKind(string value)
    {
        // Rejects null, empty and whitespace-only values; the implicit string conversion also goes
        // through here, so converting a blank string throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        Value = value;
    }

    public string Value { get; }

    public static readonly BitAiArtifactKind Document = new("document");
    public static readonly BitAiArtifactKind Code = new("code");
    public static readonly BitAiArtifactKind Html = new("html");
    public static readonly BitAiArtifactKind Json = new("json");
    public static readonly BitAiArtifactKind Table = new("table");
    public static readonly BitAiArtifactKind Chart = new("chart");
    public static readonly BitAiArtifactKind Image = new("image");
    public static readonly BitAiArtifactKind Svg = new("svg");
    public static readonly BitAiArtifactKind Diagram = new("diagram");

    public bool Equals(BitAiArtifactKind other) => string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A default-initialized struct skips the constructor and has a null Value, so it hashes to 0
    /// and prints as an empty string, and two such defaults compare equal.
    /// </summary>
    public override int GetHashCode() => Value is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Value);
    public override string ToString() => Value ?? string.Empty;
    public static implicit operator BitAiArtifactKind(string value) => new(value);

    public static bool operator !=(BitAiArtifactKind left, BitAiArtifactKind right) => !(left == right);
    public static bool operator ==(BitAiArtifactKind left, BitAiArtifactKind right) => left.Equals(right);

    public override bool Equals(object obj) => obj is BitAiArtifactKind other && Equals(other);
}
