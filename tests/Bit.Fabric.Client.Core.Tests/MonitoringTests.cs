/*
 * Checks how monitoring history becomes day tiles. ProjectHistoryDays.Last builds the calendar
 * days ending on the day of now. OfApp and OfPart then give each day a tone, minutes and uptime
 * from the history's incidents and health periods, and UptimeOf combines the days over watched
 * time only. Fixing now at noon leaves the last day half over, and the expected totals depend on
 * that.
 */
using Bit.Fabric.Client.Core.Components.Pages.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Client.Core.Tests;

public class MonitoringTests
{
    [Fact]
    public void HistoryDaysTellDownTimeAndUptimeFromIncidentsAndPeriods()
    {
        // Last counts back from the local day of now, so three days end with today; noon means
        // only 720 minutes of today have passed.
        var now = new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
        var days = ProjectHistoryDays.Last(3, TimeZoneInfo.Utc, now);
        Assert.Equal([new DateOnly(2026, 3, 8), new DateOnly(2026, 3, 9), new DateOnly(2026, 3, 10)], days.Select(day => day.Date));

        var history = new ProjectHistoryDto
        {
            WatchedSince = now.AddDays(-1).Date, // watched from 9 March 00:00
            Parts = [new() { Key = "db", Title = "Database" }],
            Incidents = [new() { Impact = ProjectHealth.Down, StartedAt = now.AddHours(-24), EndedAt = now.AddHours(-24).AddMinutes(72) }],
            Periods = [new() { CheckKey = "db", Health = ProjectHealth.Degraded, StartedAt = now.AddHours(-1) }],
        };

        // Days before WatchedSince get NoData. The 72-minute Down incident runs from noon to 13:12
        // the day before, so it falls entirely inside the middle day.
        var app = ProjectHistoryDays.OfApp(history, days, now);
        Assert.Equal([ProjectDayTone.NoData, ProjectDayTone.Down, ProjectDayTone.Healthy], app.Select(day => day.Tone));
        Assert.Equal(72, app[1].DownMinutes);
        Assert.Equal(95, app[1].Uptime); // 72 of 1440 minutes down
        Assert.Null(app[0].Uptime);
        Assert.Equal(100 * (2160 - 72) / 2160.0, ProjectHistoryDays.UptimeOf(app)); // 9 March and half of 10 March

        // The part sees its own open Degraded period, which runs from an hour ago to now and so
        // counts 60 minutes on the last day, while the app tones above still show that day as
        // Healthy.
        var part = ProjectHistoryDays.OfPart(history, history.Parts[0], days, now);
        Assert.Equal(ProjectDayTone.Degraded, part[2].Tone);
        Assert.Equal(60, part[2].DegradedMinutes);
        Assert.Equal(100, part[2].Uptime); // a degraded part is still up
    }
}
