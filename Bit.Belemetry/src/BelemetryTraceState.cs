using System.Globalization;
using System.Text;

namespace Bit.Belemetry;

/// <summary>
/// The W3C <c>tracestate</c> contract Belemetry's tail sampler reads and writes.
/// </summary>
internal static class BelemetryTraceState
{
    const string Key = "belemetry";
    const string Prefix = Key + "=";
    const int MaximumMembers = 32;   // the W3C limit

    /// <summary>The <c>tracestate</c> with this trace's sampling ratio: this process's member, first.</summary>
    /// <remarks>
    /// An earlier member of this key is dropped; the other members follow in their order, up to the limit.
    /// </remarks>
    public static string WithSamplingRatio(string? traceState, double ratio)
    {
        // "R" with the invariant culture round-trips the ratio, e.g. 0.25 writes
        // "belemetry=sr:0.25".
        var member = Prefix + "sr:" + ratio.ToString("R", CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(traceState))
        {
            return member;
        }
        var result = new StringBuilder(member, member.Length + traceState.Length + 1);
        var count = 1;
        foreach (var range in traceState.AsSpan().Split(','))
        {
            var entry = traceState.AsSpan(range).Trim();
            if (entry.IsEmpty || entry.StartsWith(Prefix, StringComparison.Ordinal))
            {
                continue;
            }
            // Counts this process's member as one, so at most 32 members result.
            if (count++ == MaximumMembers)
            {
                break;
            }
            result.Append(',').Append(entry);
        }
        return result.ToString();
    }

    /// <summary>The ratio the trace's outermost sampler set, 1 when none did.</summary>
    /// <remarks>
    /// An unparseable or out-of-range value is ignored rather than trusted: the member crosses a trust
    /// boundary, and a corrupted one must record the trace complete rather than drop it.
    /// </remarks>
    public static double SamplingRatio(string? traceState)
    {
        if (string.IsNullOrEmpty(traceState))
        {
            return 1;
        }
        foreach (var range in traceState.AsSpan().Split(','))
        {
            var entry = traceState.AsSpan(range).Trim();
            if (entry.StartsWith(Prefix, StringComparison.Ordinal))
            {
                var text = entry[Prefix.Length..];
                // Parts are ';'-separated; the first valid "sr:" part wins.
                foreach (var part in text.Split(';'))
                {
                    var value = text[part];
                    if (value.StartsWith("sr:", StringComparison.Ordinal) &&
                        double.TryParse(value["sr:".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out var ratio) &&
                        ratio is > 0 and < 1)
                    {
                        return ratio;
                    }
                }
                // Present but without a usable ratio, so 1.
                return 1;
            }
        }
        return 1;
    }
}
