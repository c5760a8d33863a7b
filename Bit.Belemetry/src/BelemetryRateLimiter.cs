/*
 * A token bucket guarded by one lock: it starts full, refills continuously at rate tokens per
 * period up to capacity, and each Take hands out only whole tokens, so bursts up to capacity pass
 * while the sustained flow is held to the rate.
 */
namespace Bit.Belemetry;

internal sealed class BelemetryRateLimiter
{
    private readonly object _lock = new();
    private readonly Func<long> _clock;
    private readonly double _capacity;
    private readonly double _perMillisecond;

    private double _tokens;
    private long? _last;

    public BelemetryRateLimiter(int capacity, int rate, TimeSpan period, Func<long>? clock = null)
    {
        _clock = clock ?? (() => Environment.TickCount64);
        _capacity = Math.Max(1, capacity);
        _perMillisecond = Math.Max(1, rate) / Math.Max(1d, period.TotalMilliseconds);
        _tokens = Math.Max(1, capacity);
    }

    // Refills the whole capacity once per period.
    public BelemetryRateLimiter(int capacity, TimeSpan period, Func<long>? clock = null) : this(capacity, capacity, period, clock)
    {
    }

    // Takes at most count tokens and reports how many it took.
    public int Take(int count)
    {
        if (count <= 0)
        {
            return 0;
        }

        lock (_lock)
        {
            var now = _clock();
            if (_last is { } last && now > last)
            {
                // Refill by elapsed time; a clock that stands still or goes back adds nothing.
                // Example: capacity 10, rate 10 per 1000 ms, 250 ms after emptying leaves 2.5
                // tokens, so Take(5) returns 2 and keeps 0.5.
                _tokens = Math.Min(_capacity, _tokens + (now - last) * _perMillisecond);
            }
            _last = now;

            var taken = (int)Math.Min(count, Math.Floor(_tokens));
            _tokens -= taken;
            return taken;
        }
    }
}
