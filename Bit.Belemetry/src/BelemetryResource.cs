namespace Bit.Belemetry;

/// <summary>
/// `!` Describes the entity producing telemetry.
/// Application and SDK keys must be clean, non-empty logical identities such as
/// <c>service.name</c>, <c>service.version</c>, and <c>telemetry.sdk.name</c>.
/// </summary>
public sealed class BelemetryResource(BelemetryAttributes? attributes = null)
{
    /// <summary>
    /// A null argument gives an empty set, so ServiceName falls back to "unknown_service".
    /// </summary>
    public BelemetryAttributes Attributes { get; } = attributes ?? new();

    /// <summary>Convenience accessor for the mandatory service.name value.</summary>
    public string ServiceName => Attributes.GetString("service.name") ?? "unknown_service";

    /// <summary>`?` Combine this resource with another; <paramref name="other"/> wins on key conflicts.</summary>
    public BelemetryResource Merge(BelemetryAttributes? other)
    {
        // Cloned so that merging never changes this resource; the result is a new instance.
        var merged = Attributes.Clone();

        // A null argument yields a plain copy of this resource.
        if (other is not null)
            foreach (var (key, value) in other)
                merged.Set(key, value);

        return new BelemetryResource(merged);
    }
}
