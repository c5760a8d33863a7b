using System.Text;

namespace Bit.Belemetry;

internal sealed partial class BelemetryInstrumentAggregator
{
    /// <summary>
    /// One key per tag set, whatever order the tags arrive in: names are sorted ordinally and each
    /// pair is written as name, \u0002, invariant value, \u0001. An empty tag set gives "".
    /// </summary>
    private static string BuildKey(ReadOnlySpan<KeyValuePair<string, object?>> tags)
    {
        if (tags.IsEmpty) return string.Empty;
        var pairs = tags.ToArray();
        Array.Sort(pairs, static (a, b) => string.CompareOrdinal(a.Key, b.Key));
        var key = new StringBuilder();
        foreach (var (name, value) in pairs)
            key.Append(name).Append('\u0002').Append(BelemetryAttributes.ToInvariantString(value)).Append('\u0001');
        return key.ToString();
    }
}
