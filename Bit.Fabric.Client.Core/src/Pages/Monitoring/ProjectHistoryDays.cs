using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

/// <summary>
/// One local day of a history row: its span, how it went and the share of its watched time the
/// row was up (`null` while nothing of the day was watched).
/// </summary>
public record ProjectHistoryDay(DateOnly Date, DateTimeOffset Start, DateTimeOffset End, ProjectDayTone Tone = ProjectDayTone.Unknown,
    int DownMinutes = 0, int DegradedMinutes = 0, double? Uptime = null, TimeSpan Watched = default);

/// <summary>
/// Builds the day strips of the history page from a project's history.
/// </summary>
public static class ProjectHistoryDays
{
    /// <summary>
    /// The last <paramref name="count"/> local days of the time zone, oldest first, the last being today.
    /// </summary>
    public static ProjectHistoryDay[] Last(int count, TimeZoneInfo zone, DateTimeOffset now)
    {
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        return [.. Enumerable.Range(0, count).Select(back => today.AddDays(back - count + 1))
            .Select(date => new ProjectHistoryDay(date, StartOf(date, zone), StartOf(date.AddDays(1), zone)))];
    }

    /// <summary>
    /// The application's days, from its incidents.
    /// </summary>
    public static ProjectHistoryDay[] OfApp(ProjectHistoryDto history, ProjectHistoryDay[] days, DateTimeOffset now)
        => Of(history, days, now, history.Incidents.Select(incident => (incident.StartedAt, incident.EndedAt, incident.Impact)));

    /// <summary>
    /// A part's days, from the periods in which that part was not healthy.
    /// </summary>
    public static ProjectHistoryDay[] OfPart(ProjectHistoryDto history, ProjectCheckDto part, ProjectHistoryDay[] days, DateTimeOffset now)
        => Of(history, days, now, history.Periods.Where(period => (period.CheckKey ?? period.Part) is { } key && (key == part.Key || key == part.Title))
            .Select(period => (period.StartedAt, period.EndedAt, period.Health)));

    /// <summary>
    /// The share of the watched time of all the days that was up, or `null` without watched time.
    /// </summary>
    public static double? UptimeOf(ProjectHistoryDay[] days)
    {
        var watched = days.Sum(day => day.Watched.TotalMinutes);
        return watched <= 0 ? null : 100 * (watched - days.Sum(day => Math.Min(day.DownMinutes, day.Watched.TotalMinutes))) / watched;
    }

    private static ProjectHistoryDay[] Of(ProjectHistoryDto history, ProjectHistoryDay[] days, DateTimeOffset now,
        IEnumerable<(DateTimeOffset From, DateTimeOffset? To, ProjectHealth Health)> spans)
    {
        var list = spans.ToArray();
        return [.. days.Select(day =>
        {
            var from = day.Start > history.WatchedSince ? day.Start : history.WatchedSince;
            var to = day.End < now ? day.End : now;
            if (to <= from) return day with { Tone = day.End <= history.WatchedSince ? ProjectDayTone.NoData : ProjectDayTone.Unknown };

            int MinutesOf(params ProjectHealth[] healths) => (int)Math.Round(list.Where(span => healths.Contains(span.Health))
                .Sum(span => Math.Max(0, ((span.To ?? now) < to ? span.To ?? now : to).Subtract(span.From > from ? span.From : from).TotalMinutes)));

            var down = MinutesOf(ProjectHealth.Down, ProjectHealth.Outage);
            var degraded = MinutesOf(ProjectHealth.Degraded, ProjectHealth.Failing);
            var watched = to - from;
            return day with
            {
                Tone = down > 0 ? ProjectDayTone.Down : degraded > 0 ? ProjectDayTone.Degraded : ProjectDayTone.Healthy,
                DownMinutes = down,
                DegradedMinutes = degraded,
                Uptime = 100 * Math.Max(0, watched.TotalMinutes - down) / watched.TotalMinutes,
                Watched = watched,
            };
        })];
    }

    private static DateTimeOffset StartOf(DateOnly date, TimeZoneInfo zone)
    {
        var local = date.ToDateTime(TimeOnly.MinValue);
        return new(local, zone.GetUtcOffset(local));
    }
}
