using System;
using Microsoft.Extensions.Logging;

namespace Bit.Bonboarding;

/// <summary>Applies a definition's migration strategy to a stored record.</summary>
internal static class BonboardingRecordMigration
{
    /// <summary>Returns the record usable for the tour's current version, or <see langword="null"/> to discard it.</summary>
    public static BonboardingRecord? Apply(BonboardingTourDefinition tour, BonboardingRecord? record, ILogger logger)
    {
        // A null record, or one already at the tour's version, passes through unchanged without
        // calling the migration.
        if (record is null || record.Version == tour.Version) return record;
        if (tour.MigrateRecord is not { } migrate) return null; // None - discard.

        try
        {
            // A migration returning null discards the record; a returned record is restamped with
            // the tour's id and version, whatever it set itself.
            return migrate(record) is { } migrated ? migrated with { TourId = tour.Id, Version = tour.Version } : null;
        }
        catch (Exception ex)
        {
            // A throwing migration discards the record instead of failing the caller; the
            // exception is only logged.
            logger.LogWarning(ex,
                "BonboardingService could not migrate the record of tour {TourId} from version {From} to {To}; it is discarded.",
                tour.Id, record.Version, tour.Version);
            return null;
        }
    }
}
