/*
 * A consent contract whose one call passes a combined BelemetryFeatures flag set.
 */
namespace Bit.Belemetry;

public interface IBelemetryConsent
{
    ValueTask SetAsync(BelemetryFeatures features);
}
