/*
 * A mutable tally of redactions, truncations and omissions; as a struct, each copy counts
 * separately.
 */
namespace Bit.Belemetry;

internal struct BelemetrySanitizeCounters
{
    public int Redactions;
    public int Truncations;
    public int Omissions;
}
