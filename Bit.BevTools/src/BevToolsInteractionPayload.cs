/*
 * Mutable carrier for one interaction's timings, kept as plain settable properties with defaults,
 * so it can be filled field by field.
 */
using System.Text.Json.Serialization;

namespace Bit.BevTools;
/// <summary>
/// Live interaction facts.
/// </summary>
public sealed class BevToolsInteractionPayload
{
    public double AgeMs { get; set; }
    public string? Name { get; set; }
    public double DurationMs { get; set; }
    public double InputDelayMs { get; set; }
    public double ProcessingMs { get; set; }
    public double PresentationMs { get; set; }
    /// <summary>
    /// Processing start and end are kept separately from the phase durations rather than derived
    /// from them here.
    /// </summary>
    public double ProcessingStartAgeMs { get; set; }
    public double ProcessingEndAgeMs { get; set; }
    public string? Target { get; set; }
    public long InteractionId { get; set; }
}
