namespace Bit.Belemetry;

/*
 * BelemetryValueLimit - the per-string attribute value-size limit:
 *   - Strings over the cap are truncated to the cap (not dropped - a clipped value beats a missing attribute).
 *   - Truncation never splits a surrogate pair.
 *   - The cap applies to every string value AND to string[] elements; other value types pass through.
 *   - A max <= 0 disables the limit.
 * Covers span attributes, the span status message, span event attributes, log attributes and the log body.
 */
internal static class BelemetryValueLimit
{
    public static void Apply(BelemetrySpan span, int max)
    {
        if (max <= 0)
        {
            return;
        }

        Apply(span.Attributes, max);

        if (span.StatusMessage != null)
        {
            // The status message is capped the same way as attribute strings.
            span.StatusMessage = Truncate(span.StatusMessage, max);
        }

        foreach (var spanEvent in span.Events)
        {
            Apply(spanEvent.Attributes, max);
        }
    }

    public static void Apply(BelemetryLogRecord log, int max)
    {
        if (max <= 0)
        {
            return;
        }

        Apply(log.Attributes, max);

        if (log.Body != null)
        {
            log.Body = Truncate(log.Body, max);
        }
    }

    internal static string Truncate(string value, int max)
    {
        if (max <= 0 || value.Length <= max)
        {
            return value;
        }

        // Never cut between a surrogate pair: if the cut lands on a high surrogate, step back one.
        return value[..(char.IsHighSurrogate(value[max - 1]) ? max - 1 : max)];
    }

    private static void Apply(BelemetryAttributes attributes, int max)
    {
        // Changes are collected first and applied after the loop because setting values while
        // enumerating the attributes may invalidate the enumeration.
        List<KeyValuePair<string, object?>>? fixes = null;

        foreach (var (key, value) in attributes)
        {
            // Null means nothing to fix: short strings, other types and arrays whose elements all
            // fit keep their existing value.
            object? fixedValue = value switch
            {
                string s when s.Length > max => Truncate(s, max),
                string[] a when a.Any(s => s != null && s.Length > max) => a.Select(s => s == null ? s : Truncate(s, max)).ToArray(),
                _ => null
            };

            if (fixedValue != null)
            {
                (fixes ??= []).Add(new KeyValuePair<string, object?>(key, fixedValue));
            }
        }

        if (fixes == null)
        {
            return;
        }

        foreach (var (key, value) in fixes)
        {
            attributes.Set(key, value);
        }
    }
}
