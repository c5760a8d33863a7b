/*
 * Keeps records in a concurrent dictionary keyed by tour id with ordinal, case-sensitive
 * comparison; a later set for the same id replaces the earlier record, and an unknown id gives
 * null.
 */
using System.Collections.Concurrent;

namespace Bit.Bonboarding;

/// <summary>
/// Keeps records in memory for the life of the instance.
/// </summary>
public sealed class BonboardingInMemoryStore : IBonboardingStore
{
    private readonly ConcurrentDictionary<string, BonboardingRecord> _records = new(StringComparer.Ordinal);

    public ValueTask<BonboardingRecord?> GetAsync(string tourId, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(_records.TryGetValue(tourId, out var record) ? record : null);

    public ValueTask SetAsync(BonboardingRecord record, CancellationToken cancellationToken = default)
    {
        _records[record.TourId] = record;
        return ValueTask.CompletedTask;
    }
}
