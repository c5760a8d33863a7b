using System.Buffers.Binary;
using System.Diagnostics;

namespace Bit.Belemetry;

public static class BelemetrySampler
{
    // The trace id's leading 8 bytes are random, so comparing their magnitude to the ratio is an unbiased draw, decided the
    // same way every time.
    public static bool ShouldSample(ActivityTraceId traceId, double ratio)
    {
        if (ratio >= 1d)
        {
            return true;
        }
        if (ratio <= 0d)
        {
            return false;
        }
        Span<byte> bytes = stackalloc byte[16];
        traceId.CopyTo(bytes);
        return ShouldSample(bytes, ratio);
    }

    // The session id's leading hex digits (up to 8) as a fraction of 2^32, so one session is decided the same way in every process.
    internal static bool IsSessionSampled(string sessionId, double ratio)
    {
        // Written as negations so a NaN ratio samples everything rather than nothing.
        if (!(ratio < 1d))
        {
            return true;
        }
        if (!(ratio > 0d))
        {
            return false;
        }
        long value = 0;
        var digits = 0;
        // Parsing stops at the first non-hex character, so a session id starting with a non-hex
        // character is never sampled.
        foreach (var c in sessionId.AsSpan(0, Math.Min(8, sessionId.Length)))
        {
            var digit = c is >= '0' and <= '9' ? c - '0' : c is >= 'a' and <= 'f' ? c - 'a' + 10 : c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;
            if (digit < 0)
            {
                break;
            }
            value = value << 4 | digit;
            digits++;
        }
        // With fewer than 8 digits the value stays small: "ff" is 255/2^32, so short ids almost
        // always sample in.
        return digits > 0 && value / 4294967296.0 < ratio;
    }

    private static bool ShouldSample(ReadOnlySpan<byte> traceId, double ratio)
    {
        // The 8 leading bytes read big-endian as a signed long; the sign is then discarded below.
        var high = BinaryPrimitives.ReadInt64BigEndian(traceId);
        // The id's absolute value; long.MinValue, whose absolute value does not fit in a long, counts as long.MaxValue.
        var magnitude = high == long.MinValue ? long.MaxValue : Math.Abs(high);
        // A ratio of 0.25 admits magnitudes under a quarter of long.MaxValue.
        return magnitude < (long)(ratio * long.MaxValue);
    }
}
