/*
 * Identifier and Direction are fixed when created, while Count, TotalMs, MaxMs and Failures are
 * plain mutable fields for running totals.
 */
namespace Bit.BevTools;

/// <summary>Lightweight totals for one interop method.</summary>
public sealed class BevToolsJsInteropAggregate
{
    public required string Identifier { get; init; }
    public BevToolsJsInteropDirection Direction { get; init; }
    public int Count;
    public double TotalMs;
    public double MaxMs;
    public int Failures;
}
