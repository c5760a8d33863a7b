using System.Collections.ObjectModel;

namespace Bit.Bonboarding;

/// <summary>Persisted snapshot of a tour's progress.</summary>
public sealed record BonboardingRecord
{
    /// <summary>Tour id. Used with <see cref="Version"/> to distinguish definition-change restarts.</summary>
    public required string TourId { get; init; }

    /// <summary>
    /// Defaults to 1 for records that do not set it.
    /// </summary>
    public int Version { get; init; } = 1;

    public string? CurrentStepId { get; init; }

    /// <summary>
    /// Defaults to 0, so a fresh record points at the first step position.
    /// </summary>
    public int CurrentIndex { get; init; } = 0;

    /// <summary>Whether the tour was completed.</summary>
    public bool Completed { get; init; } = false;

    /// <summary>Whether the user dismissed the tour.</summary>
    public bool Dismissed { get; init; } = false;

    /// <summary>
    /// Defaults to the shared empty array, so it is never null unless set to null.
    /// </summary>
    public IReadOnlyList<string> VisitedStepIds { get; init; } = Array.Empty<string>();

    /// <summary>Indicates the most recently updated date time of the record.</summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>When the tour was completed</summary>
    public DateTimeOffset? CompletedAt { get; init; }

    /// <summary>Snoozed until this moment.</summary>
    public DateTimeOffset? SnoozedUntil { get; init; }

    public IReadOnlyDictionary<string, string> Data { get; init; } = new ReadOnlyDictionary<string, string>(
        new Dictionary<string, string>()
    );

    /// <summary>
    /// System.Text.Json serializes getter-only properties by default. This attribute keeps the
    /// derived flag out of the stored JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsClosed => Completed || Dismissed;

    /// <summary>
    /// The comparison is strict, so the snooze has already ended at the exact SnoozedUntil instant.
    /// A null value means the tour is not snoozed.
    /// </summary>
    public bool IsSnoozedAt(DateTimeOffset now) => SnoozedUntil is { } until && until > now;
}
