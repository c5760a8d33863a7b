namespace Bit.Belemetry;

/// <summary>
/// Limits recorded errors: the same error (scope, exception type, message and top stack frames)
/// is recorded at most once per duplicate window, and an optional per-minute cap bounds the total.
/// </summary>
/// <param name="clock">Monotonic clock in milliseconds; injectable for deterministic tests.</param>
internal sealed class BelemetryErrorLimiter(BelemetryErrorOptions options, Func<long>? clock = null)
{
    /// <summary>
    /// A negative window is treated as 0, which disables deduplication.
    /// </summary>
    private readonly long _windowMs = (long)Math.Max(0, options.DuplicateWindow.TotalMilliseconds);
    private readonly BelemetryRateLimiter? _rate = options.MaxPerMinute > 0 ? new BelemetryRateLimiter(options.MaxPerMinute, TimeSpan.FromMinutes(1), clock ?? (() => Environment.TickCount64)) : null;
    private readonly Func<long> _clock = clock ?? (() => Environment.TickCount64);
    private readonly object _lock = new();
    private readonly Dictionary<string, long> _recent = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    public bool ShouldRecord(BelemetryLogRecord log) => ShouldRecord(log.Scope.Name, log.Attributes, log.Body);

    /// <summary>
    /// Exception events of spans are deduplicated and capped by the exception they carry.
    /// </summary>
    public bool ShouldRecord(BelemetrySpan span, BelemetrySpanEvent exception) => ShouldRecord(span.Scope.Name, exception.Attributes, null);

    private bool ShouldRecord(string scope, BelemetryAttributes attributes, string? body)
    {
        // With no window, only the optional per-minute cap applies; Take returning 1 means a slot
        // was granted.
        if (_windowMs <= 0) return _rate is null || _rate.Take(1) == 1;

        var key = Signature(scope, attributes, body);
        var now = _clock();
        lock (_lock)
        {
            // A duplicate inside the window is rejected without refreshing its timestamp, so the
            // window runs from the last recorded occurrence.
            if (_recent.TryGetValue(key, out var last) && now - last < _windowMs) return false;
            // Dedup doesn't touch the rate bucket: a windowed duplicate was not recorded, so it must not count toward the rate either.
            if (_rate is not null && _rate.Take(1) == 0) return false;

            if (!_recent.ContainsKey(key))
            {
                _order.Enqueue(key);
                // At most 128 signatures are remembered; the oldest inserted is evicted first, so
                // its next occurrence is recorded again.
                if (_order.Count > 128) _recent.Remove(_order.Dequeue());
            }
            // Repeats after the window refresh the time but keep their original eviction position.
            _recent[key] = now;
            return true;
        }
    }

    // Scope plus the exception's type, message and first two stacktrace lines (top frames).
    // Falls back to the body so exception-less logs dedupe too.
    private static string Signature(string scope, BelemetryAttributes attributes, string? body)
    {
        var stack = attributes.GetString("exception.stacktrace");
        var topFrames = stack;
        if (stack is not null)
        {
            var first = stack.IndexOf('\n', StringComparison.Ordinal);
            // For "a\nb\nc" the signature keeps "a\nb"; a stack of one or two lines is used whole.
            var second = first < 0 ? -1 : stack.IndexOf('\n', first + 1);
            if (second >= 0) topFrames = stack[..second];
        }
        return string.Join('\u0001', scope, attributes.GetString("exception.type"), attributes.GetString("exception.message") ?? body, topFrames?.TrimEnd());
    }
}
