using System.Diagnostics;

namespace Bit.Belemetry;

/// <summary>
/// Lock-free wall-clock helpers shared by telemetry producers and exporters.
/// </summary>
public static class BelemetryTime
{
    /// <summary>
    /// The anchors are taken once, at type initialization; later wall-clock changes are not seen,
    /// so timestamps drift with the Stopwatch rather than jumping.
    /// </summary>
    private static readonly long _unixEpochTicks = DateTime.UnixEpoch.Ticks;
    private static readonly long _anchorUnixNano = (DateTime.UtcNow.Ticks - _unixEpochTicks) * 100L;
    private static readonly long _anchorTimestamp = Stopwatch.GetTimestamp();

    /// <summary>`?` Return the current Unix timestamp in nanoseconds without taking a lock.</summary>
    public static long NowUnixNano()
    {
        // Monotonic elapsed time since the anchor, so successive calls never go backwards.
        var elapsed = Stopwatch.GetTimestamp() - _anchorTimestamp;

        // Ticks are scaled to nanoseconds through a double, which loses precision after large
        // uptimes; example: Frequency 10,000,000 makes each tick 100 ns.
        return _anchorUnixNano + (long)(elapsed * (1_000_000_000.0 / Stopwatch.Frequency));
    }

    /// <summary>`?` Convert an absolute time to Unix nanoseconds with tick precision; only local times are converted to UTC.</summary>
    public static long ToUnixNano(DateTime value)
    {
        // Utc and Unspecified values are both treated as already UTC.
        var utcValue = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;

        return (utcValue.Ticks - _unixEpochTicks) * 100L;
    }

    /// <summary>`?` Convert an absolute time to Unix nanoseconds with tick precision.</summary>
    public static long ToUnixNano(DateTimeOffset value) => (value.UtcTicks - _unixEpochTicks) * 100L;

    /// <summary>`?` Convert Application Insights JavaScript fractional milliseconds to integer Unix nanoseconds.</summary>
    public static long FromUnixMilliseconds(double milliseconds)
    {
        // NaN maps to the epoch (0) instead of throwing on the cast.
        if (double.IsNaN(milliseconds)) return 0L;

        // Clamped so that whole * 1,000,000 stays inside the long range.
        milliseconds = Math.Clamp(milliseconds, -9_223_372_036_853D, 9_223_372_036_853D);
        // Floor, not truncation, so the fraction is never negative; example: -1.25 ms gives -2
        // whole and 0.75, i.e. -1,250,000 ns.
        var whole = Math.Floor(milliseconds);

        return (long)whole * 1000000L + (long)Math.Round((milliseconds - whole) * 1_000_000D);
    }

    /// <summary>
    /// Sub-100 ns precision is truncated away.
    /// </summary>
    public static DateTime ToDateTime(long unixNano) => new(_unixEpochTicks + unixNano / 100L, DateTimeKind.Utc);
}
