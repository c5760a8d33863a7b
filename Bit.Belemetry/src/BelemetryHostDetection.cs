/*
 * Immutable record holding one flag: whether a web host is present.
 */
namespace Bit.Belemetry;

internal sealed record BelemetryHostDetection(bool HasWebHost);
