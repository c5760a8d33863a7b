namespace Bit.Belemetry;

internal static partial class BelemetryBrowserEvidence
{
    /// <summary>
    /// A W3C id of exactly <paramref name="length"/> hex characters that is not all zeros.
    /// </summary>
    private static bool IsHex(string? value, int length) => BelemetryHex.IsValidId(value, length / 2);
}
