using System.Threading;
using System.Threading.Tasks;

namespace Bit.Bonboarding;

/// <summary>
/// Reads and writes tour records.
/// </summary>
public interface IBonboardingStore
{
    /// <summary>Reads a tour record, or null when the tour has none.</summary>
    ValueTask<BonboardingRecord?> GetAsync(string tourId, CancellationToken cancellationToken = default);

    /// <summary>Writes a tour record.</summary>
    ValueTask SetAsync(BonboardingRecord record, CancellationToken cancellationToken = default);
}
