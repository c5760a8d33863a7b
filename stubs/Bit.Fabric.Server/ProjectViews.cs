using Bit.Fabric.Shared.Features.Diagnostic;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using static Bit.Fabric.Server.ProjectMonitor;

namespace Bit.Fabric.Server;

/// <summary>
/// What the app is shown about a project, computed from its checks, incidents, scans and
/// settings. Called with the store locked; each call builds new DTOs.
/// </summary>
public static class ProjectViews
{
    public static ProjectDto Describe(ProjectState state)
    {
        var now = DateTimeOffset.UtcNow;
        var p = state.Project;
        var last = state.Rounds.LastOrDefault();
        var day = state.Rounds.Where(r => r.At > now.AddDays(-1) && r.DurationMs is not null).ToArray();
        var periods = PeriodsOf(state);
        var ongoing = state.Incidents.LastOrDefault(i => i.Kind is ProjectIncidentKind.Incident && i.Dto.EndedAt is null);
        var since = Max(p.CreatedOn, now.AddDays(-30));
        var watched = (now - since).TotalMinutes;

        return new()
        {
            Id = p.Id,
            Name = state.Settings.Name,
            Address = p.Address,
            ServerAddress = p.ServerAddress,
            TemplateVersion = p.TemplateVersion,
            IconId = p.IconId,
            CreatedOn = p.CreatedOn,
            Health = last is null ? ProjectHealth.Unknown : HealthOf(last.Status),
            ConnectionStatus = p.ConnectionStatus,
            ConnectionProblem = p.ConnectionProblem,
            FailingChecks = last is { Status: not HealthCheckStatus.Healthy } ? [HomeCheckTitle] : [],
            LastCheckedAt = last?.At,
            MedianMs = Percentile(day, 0.5),
            P95Ms = Percentile(day, 0.95),
            Uptime30Days = last is null || watched <= 0 ? null : 100 * (1 - MinutesOf(periods, ProjectHealth.Down, since, now, now) / watched),
            ResponseLast24Hours = [.. Enumerable.Range(0, 24).Select(hour =>
            {
                var from = now.AddHours(hour - 24);
                var ms = day.Where(r => r.At >= from && r.At < from.AddHours(1)).Select(r => r.DurationMs!.Value).ToArray();
                return ms.Length == 0 ? 0 : (int)ms.Average();
            })],
            Last30Days = [.. Enumerable.Range(0, 30).Select(i => DayOf(state, periods, now, DateOnly.FromDateTime(now.UtcDateTime).AddDays(i - 29)))],
            OngoingIncident = ongoing?.Dto.Title,
            OngoingIncidentSince = ongoing?.Dto.StartedAt,
            Scans = [.. ProjectScanner.Latest(state).Select(Summary)],
            Locations = p.Locations,
        };
    }

    private static ProjectDayDto DayOf(ProjectState state, List<ProjectHealthPeriodDto> periods, DateTimeOffset now, DateOnly date)
    {
        var from = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var to = from.AddDays(1);
        var down = MinutesOf(periods, ProjectHealth.Down, from, to, now);
        var degraded = MinutesOf(periods, ProjectHealth.Degraded, from, to, now);
        var tone = state.Rounds.Any(r => r.At >= from && r.At < to) is false && down + degraded == 0
                ? ProjectDayTone.NoData
            : down > 0 ? ProjectDayTone.Down
            : degraded > 0 ? ProjectDayTone.Degraded
            : state.Windows.Any(w => w.StartsAt < to && w.EndsAt > from) ? ProjectDayTone.Maintenance
            : ProjectDayTone.Healthy;
        return new() { Date = date, Tone = tone, DownMinutes = (int)Math.Round(down), DegradedMinutes = (int)Math.Round(degraded) };
    }

    private static int? Percentile(CheckRound[] rounds, double share)
    {
        var ms = rounds.Select(r => r.DurationMs!.Value).Order().ToArray();
        return ms.Length == 0 ? null : ms[(int)Math.Ceiling(share * ms.Length) - 1];
    }

    public static ProjectScanSummaryDto Summary(ProjectScanDto scan) => new()
    {
        Kind = scan.Kind,
        FinishedAt = scan.FinishedAt,
        ExpiresAt = scan.ExpiresAt,
        Outcome = scan.Outcome,
        Verdict = scan.Verdict,
        Score = scan.Score,
        Grade = scan.Grade,
        TopFinding = scan.Findings.OrderByDescending(f => f.Severity).FirstOrDefault(),
    };

    public static ProjectDetailsDto Details(ProjectState state)
    {
        var last = state.Rounds.LastOrDefault();
        return new()
        {
            Project = Describe(state),
            CheckedAt = last?.At,
            HomePageMs = last?.DurationMs,
            Checks = Checks(state),
            Regions = state.Project.Locations,
            // The stand-in has one vantage point: each picked location reads what this machine measured.
            NetworkReadings = last is null ? [] : [.. state.Project.Locations.Select(code => new ProjectNetworkReadingDto { Location = code, ResponseMs = last.DurationMs, At = last.At })],
        };
    }

    /// <summary>
    /// The one check the stand-in makes: the project's home page.
    /// </summary>
    public static ProjectCheckDto[] Checks(ProjectState state)
    {
        if (state.Rounds.LastOrDefault() is not { } last)
            return [];

        var since = state.Rounds.LastOrDefault(r => r.Status != last.Status)?.At;
        return
        [
            new()
            {
                Key = HomeCheckKey,
                Title = HomeCheckTitle,
                Description = state.Project.Address,
                About = "Fetches the home page and measures how long it takes to answer.",
                Category = "App",
                IconName = "Home",
                Status = last.Status,
                DurationMs = last.DurationMs ?? 0,
                TimeoutMs = 10_000,
                Since = since is null ? state.Rounds[0].At : state.Rounds.First(r => r.At > since).At,
                VerifiedAt = last.At,
                Recent = [.. state.Rounds.TakeLast(20).Select(r => new ProjectCheckRoundDto { At = r.At, Status = r.Status, DurationMs = r.DurationMs })],
            },
        ];
    }

    public static ProjectHistoryDto History(ProjectState state, DateTimeOffset from, DateTimeOffset to) => new()
    {
        WatchedSince = state.Project.CreatedOn,
        Parts = Checks(state),
        Incidents = [.. state.Incidents.Where(i => i.Dto.StartedAt < to && (i.Dto.EndedAt ?? DateTimeOffset.MaxValue) > from).Select(i => i.Dto).OrderByDescending(i => i.StartedAt)],
        Periods = [.. PeriodsOf(state).Where(p => p.StartedAt < to && (p.EndedAt ?? DateTimeOffset.MaxValue) > from)],
    };

    public static ProjectPerformanceDto Performance(ProjectState state, ProjectPerformanceRequestDto request)
    {
        var step = request.StepMinutes > 0 ? request.StepMinutes : 60;
        var points = new List<ProjectPerformancePointDto>();
        for (var start = request.From; start < request.To && points.Count < 10_000; start = start.AddMinutes(step))
        {
            var end = start.AddMinutes(step);
            var rounds = state.Rounds.Where(r => r.At >= start && r.At < end).ToArray();
            // Spans without a check (before the project was watched, or while the stand-in was down) have no bar.
            if (rounds.Length == 0) continue;
            var ms = rounds.Where(r => r.DurationMs is not null).Select(r => r.DurationMs!.Value).ToArray();
            points.Add(new()
            {
                Start = start,
                Count = rounds.Length,
                Failed = rounds.Count(r => r.Status is HealthCheckStatus.Unhealthy or HealthCheckStatus.Failed),
                Degraded = rounds.Count(r => r.Status is HealthCheckStatus.Degraded),
                AverageMs = ms.Length == 0 ? null : (int)ms.Average(),
                MaxMs = ms.Length == 0 ? null : ms.Max(),
            });
        }
        return new() { StepMinutes = step, Series = [new() { Key = HomeCheckKey, Points = [.. points] }] };
    }
}
