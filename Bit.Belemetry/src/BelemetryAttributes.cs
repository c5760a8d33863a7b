/*
 * An ordered, size-capped list of telemetry attributes keyed by case-sensitive strings. Every
 * value passes through Normalize before it is stored, so entries hold only strings, booleans,
 * longs, doubles, their arrays or byte arrays, and the typed getters convert among those kinds.
 * Setting an existing key overwrites it; a new key beyond the limit is discarded and counted in
 * DroppedCount. Lookups are linear scans through IndexOf.
 */
using System.Globalization;

namespace Bit.Belemetry;

public sealed class BelemetryAttributes : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly List<KeyValuePair<string, object?>> _items;
    private readonly int _limit;

    public BelemetryAttributes() : this(128) { }

    // A non-positive limit falls back to the default of 128.
    public BelemetryAttributes(int limit)
    {
        _limit = limit <= 0 ? 128 : limit;
        _items = new();
    }

    public int Count => _items.Count;
    /// <summary>
    /// Counts new keys rejected while the list was full; Remove and RemoveWhere never lower it, so
    /// it can stay above zero after Count drops below the limit.
    /// </summary>
    public int DroppedCount { get; private set; }
    /// <summary>
    /// Set never stores null, so a null here means the key is absent.
    /// </summary>
    public object? this[string key] => TryGetValue(key, out var value) ? value : null;

    // Null removes the value.
    public BelemetryAttributes Set(string key, object? value)
    {
        if (string.IsNullOrEmpty(key)) return this;
        var normalized = Normalize(value);
        var index = IndexOf(key);
        if (normalized is null)
        {
            if (index >= 0) _items.RemoveAt(index);
            return this;
        }

        // Overwriting an existing key succeeds even at the limit and keeps its position; only a
        // brand-new key can be dropped.
        if (index >= 0) _items[index] = new(key, normalized);
        else if (_items.Count < _limit) _items.Add(new(key, normalized));
        else DroppedCount++;
        return this;
    }

    public BelemetryAttributes SetIfAbsent(string key, object? value)
    {
        // A present key is left unchanged, even when the new value is null; an absent key with a
        // null value adds nothing.
        if (IndexOf(key) < 0) Set(key, value);
        return this;
    }

    public bool TryGetValue(string key, out object? value)
    {
        var index = IndexOf(key);
        value = index >= 0 ? _items[index].Value : null;
        return index >= 0;
    }

    public bool Contains(string key) => IndexOf(key) >= 0;

    // Message-only exceptions are still exceptions by the common .NET convention.
    internal bool HasException => Contains("exception.type") ||
        Contains("exception.message");

    public string? GetString(string key) => TryGetValue(key, out var value) ? ToInvariantString(value) : null;

    public long? GetInt64(string key)
    {
        if (!TryGetValue(key, out var value)) return null;
        if (value is long i) return i;
        // Doubles are truncated toward zero, so 3.9 gives 3 and -3.9 gives -3; NaN fails both
        // range tests and falls through to null.
        if (value is double d && d >= long.MinValue && d <= long.MaxValue) return (long)d;
        return value is string s && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    public double? GetDouble(string key)
    {
        if (!TryGetValue(key, out var value)) return null;
        if (value is double d) return d;
        if (value is long l) return l;
        // NumberStyles.Float accepts exponents, so "1e3" gives 1000, but thousands separators are
        // rejected.
        return value is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    public bool Remove(string key)
    {
        var index = IndexOf(key);
        if (index < 0) return false;
        _items.RemoveAt(index);
        return true;
    }

    public int RemoveWhere(Func<string, object?, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        return _items.RemoveAll(kv => predicate(kv.Key, kv.Value));
    }

    // DroppedCount is retained so the clone keeps the original limit pressure.
    public BelemetryAttributes Clone()
    {
        var clone = new BelemetryAttributes(_limit);
        // The clone gets its own list, so Set or Remove on one does not affect the other, while
        // stored arrays are shared by reference.
        clone._items.AddRange(_items);
        clone.DroppedCount = DroppedCount;
        return clone;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private int IndexOf(string key)
    {
        // The ordinal comparison keeps "Key" and "key" as separate entries.
        for (var i = 0; i < _items.Count; i++) if (string.Equals(_items[i].Key, key, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>
    /// Doubles use "R" so they round-trip exactly. Array items are joined without quoting or
    /// escaping, so a string array holding "a,b" and one holding "a" and "b" both render as
    /// "[a,b]".
    /// </summary>
    public static string ToInvariantString(object? value) => value switch
    {
        null => string.Empty,
        string s => s,
        bool b => b ? "true" : "false",
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        long l => l.ToString(CultureInfo.InvariantCulture),
        byte[] b => Convert.ToBase64String(b),
        string[] a => "[" + string.Join(",", a) + "]",
        long[] a => "[" + string.Join(",", a.Select(x => x.ToString(CultureInfo.InvariantCulture))) + "]",
        double[] a => "[" + string.Join(",", a.Select(x => x.ToString("R", CultureInfo.InvariantCulture))) + "]",
        bool[] a => "[" + string.Join(",", a.Select(x => x ? "true" : "false")) + "]",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Collapses inputs to the stored kinds: int 5 becomes 5L, float and decimal become double, a
    /// ulong above long.MaxValue becomes its decimal string, DateTime becomes a UTC "O" string, and
    /// a TimeSpan of 1.5 seconds becomes 1500.0. The string case must come before the enumerable
    /// cases because a string is also an IEnumerable&lt;char&gt;.
    /// </summary>
    internal static object? Normalize(object? value) => value switch
    {
        null => null,
        string s => s,
        bool b => b,
        long l => l,
        double d => d,
        int v => (long)v,
        short v => (long)v,
        byte v => (long)v,
        sbyte v => (long)v,
        ushort v => (long)v,
        uint v => (long)v,
        ulong v => v <= long.MaxValue ? (long)v : v.ToString(CultureInfo.InvariantCulture),
        float v => (double)v,
        decimal v => (double)v,
        char c => c.ToString(),
        byte[] b => b,
        string[] a => a,
        long[] a => a,
        double[] a => a,
        bool[] a => a,
        int[] a => a.Select(x => (long)x).ToArray(),
        float[] a => a.Select(x => (double)x).ToArray(),
        Enum e => e.ToString(),
        DateTime d => d.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        TimeSpan t => t.TotalMilliseconds,
        Guid g => g.ToString(),
        Uri u => u.ToString(),
        IEnumerable<string> s => s.ToArray(),
        // Other collections cannot be stored as one typed array value, so each item is normalized
        // and stringified.
        System.Collections.IEnumerable values => values.Cast<object?>().Select(item => ToInvariantString(Normalize(item))).ToArray(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };
}
