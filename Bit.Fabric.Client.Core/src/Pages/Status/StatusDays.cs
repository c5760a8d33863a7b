using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Client.Core.Components.Pages.Status;

/// <summary>
/// The uptime bar behind each service, one slot per day: its color is the worst problem
/// that touched the day, its percentage is the share the service was delivering.
/// </summary>
public static class StatusDays
{
    public enum Tone
    {
        Ok,
        Degraded,
        Down,
        Maintenance,

        /// <summary>A day that starts before monitoring did: the service is not judged on it.</summary>
        NoData
    }

    public sealed record Day(
        DateOnly Date,
        Tone Tone,
        double? Uptime,
        int DownMinutes,
        int DegradedMinutes);

    public static Day[] Of(
        PublicStretchDto[] stretches,
        PublicMaintenanceDto[] maintenance,
        DateTimeOffset watchedSince,
        TimeZoneInfo zone,
        int count = 90)
    {
        var now = DateTimeOffset.UtcNow;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);

        return Enumerable.Range(0, count).Select(index =>
        {
            var date = today.AddDays(index - count + 1);
            var start = StartOf(date, zone);
            var end = StartOf(date.AddDays(1), zone);

            // Clipping to watchedSince and to now means the first monitored day and today are
            // judged only on their watched part, so the percentage is not diluted by time nobody
            // saw.
            var from = start > watchedSince ? start : watchedSince;
            var to = end < now ? end : now;
            if (to <= from) return new Day(date, Tone.NoData, null, 0, 0);

            var total = (to - from).TotalMinutes;
            var down = Minutes(stretches.Where(stretch => stretch.Impact == ProjectHealth.Down), from, to);
            var degraded = Minutes(stretches.Where(stretch => stretch.Impact == ProjectHealth.Degraded), from, to);
            var planned = maintenance.Any(window => Overlaps(window, start, end));

            // Severity order is down, then degraded, then maintenance, then ok. Planned work only
            // colors a day that had no impact at all.
            var tone = down > 0 ? Tone.Down : degraded > 0 ? Tone.Degraded : planned ? Tone.Maintenance : Tone.Ok;

            // A 1440-minute day with 36 minutes down gives 97.5; degraded minutes never lower the
            // figure.
            return new Day(date, tone, 100.0 * Math.Max(0, total - down) / total, (int)Math.Round(down), (int)Math.Round(degraded));
        }).ToArray();
    }

    /// <summary>The headline figure over the days the service was actually watched: the unmonitored ones hold no opinion.</summary>
    public static double? UptimeOf(Day[] days)
    {
        var watched = days.Where(day => day.Tone != Tone.NoData).ToArray();
        return watched.Length == 0 ? null : watched.Average(day => day.Uptime!.Value);
    }

    /// <summary>The minutes between from and to that at least one stretch covers, overlapping stretches counted once.</summary>
    private static double Minutes(IEnumerable<PublicStretchDto> stretches, DateTimeOffset from, DateTimeOffset to)
    {
        var minutes = 0.0;
        DateTimeOffset? counted = null;

        foreach (var (start, end) in stretches
            .Select(stretch => (
                Start: stretch.From > from ? stretch.From : from,
                End: (stretch.To ?? DateTimeOffset.UtcNow) < to ? stretch.To ?? DateTimeOffset.UtcNow : to))
            .Where(stretch => stretch.End > stretch.Start)
            .OrderBy(stretch => stretch.Start))
        {
            // Stretches arrive sorted by start, so a stretch that begins before the end of the
            // last counted one is only counted from that end; overlaps add once. With 10:00–10:30
            // and then 10:20–10:50, that gives 30 + 20 = 50 minutes.
            var countedFrom = counted is { } edge && edge > start ? edge : start;
            if (end > countedFrom)
            {
                minutes += (end - countedFrom).TotalMinutes;
                // Only moves forward: a stretch that lies wholly inside an earlier one fails the
                // check above and leaves the edge where it was.
                counted = end;
            }
        }

        return minutes;
    }

    private static bool Overlaps(PublicMaintenanceDto window, DateTimeOffset from, DateTimeOffset to)
    {
        if (window.StartsAt < to && window.EndsAt > from) return true;
        if (!window.RepeatsWeekly || window.StartsAt >= to) return false;

        // The same window a week later, as many times as it fits the day.
        var week = TimeSpan.FromDays(7);
        // Jumps to the last weekly occurrence at or before the day's start, so the loop below runs
        // about once per day rather than once per week since the window first began.
        var shift = week * Math.Max(0, (int)((from - window.StartsAt).Ticks / week.Ticks));
        var occurrence = window.StartsAt + shift;

        while (occurrence < to)
        {
            if (occurrence + (window.EndsAt - window.StartsAt) > from) return true;
            occurrence += week;
        }

        return false;
    }

    /// <summary>The clock of a day, in the reader's time zone; a spring-forward midnight that never happens moves on to the hour that does.</summary>
    private static DateTimeOffset StartOf(DateOnly date, TimeZoneInfo zone)
    {
        // Walks past a skipped local midnight until the clock reaches an hour that exists.
        var local = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(local)) local = local.AddHours(1);

        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone), TimeSpan.Zero);
    }
}
