using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Bit.Fabric.Shared.Features.Diagnostic;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server;

/// <summary>
/// Watches the projects: fetches their home page (on connect, on each scan run and every
/// Monitoring:CheckEverySeconds), records each check, starts an incident when the page fails or is
/// slow (over Monitoring:SlowMs) and ends it when it answers well again, alerting along the
/// project's routes. Everything shown about a project is computed from these checks.
/// </summary>
public sealed partial class ProjectMonitor(FabricStore store, IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<ProjectMonitor> logger) : BackgroundService
{
    public const string ClientName = "probe";
    public const string HomeCheckKey = "home";
    public const string HomeCheckTitle = "Home page";

    private int SlowMs => configuration.GetValue("Monitoring:SlowMs", 2000);

    public sealed record Fetched(Uri Address, int? Status, int Ms, byte[] Body, Dictionary<string, string> Headers, string? Error)
    {
        public string Html { get; } = System.Text.Encoding.UTF8.GetString(Body);

        public bool IsSuccess => Error is null && Status is >= 200 and < 400;
    }

    /// <summary>
    /// The address the user typed, as an absolute http(s) address on this machine; anything else is refused.
    /// </summary>
    public static Uri ParseAddress(string? address)
    {
        address = address?.Trim();
        if (string.IsNullOrEmpty(address))
            throw new KnownException("Enter the address of the app.");
        if (address.Contains("://") is false)
            address = "https://" + address;
        if (Uri.TryCreate(address, UriKind.Absolute, out var uri) is false || uri.Scheme is not ("http" or "https") || string.IsNullOrEmpty(uri.Host))
            throw new KnownException($"\"{address}\" is not a web address.");
        if (uri.IsLoopback is false)
            throw new KnownException("This stand-in server reaches only addresses on this machine (127.0.0.1 or localhost).");
        return uri;
    }

    public async Task<Fetched> Fetch(Uri address, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            using var response = await httpClientFactory.CreateClient(ClientName).GetAsync(address, cancellationToken);
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            var headers = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
            return new(address, (int)response.StatusCode, (int)watch.ElapsedMilliseconds, body, headers, null);
        }
        catch (Exception exp) when (exp is HttpRequestException or TaskCanceledException && cancellationToken.IsCancellationRequested is false)
        {
            return new(address, null, (int)watch.ElapsedMilliseconds, [], [], exp.Message);
        }
    }

    public static string? TitleOf(string html)
        => TitleRegex().Match(html) is { Success: true } match && WebUtility.HtmlDecode(match.Groups[1].Value).Trim() is { Length: > 0 } title ? title : null;

    /// <summary>
    /// Checks the home page of the project once and records the result.
    /// </summary>
    public async Task<CheckRound> Check(ProjectState project, CancellationToken cancellationToken)
        => await Record(project, await Fetch(new Uri(project.Project.Address!), cancellationToken), cancellationToken);

    public async Task<CheckRound> Record(ProjectState project, Fetched fetched, CancellationToken cancellationToken)
    {
        var status = fetched.Error is not null ? HealthCheckStatus.Failed
            : fetched.IsSuccess is false ? HealthCheckStatus.Unhealthy
            : fetched.Ms > SlowMs ? HealthCheckStatus.Degraded
            : HealthCheckStatus.Healthy;
        var round = new CheckRound(DateTimeOffset.UtcNow, status, fetched.Error is null ? fetched.Ms : null, fetched.Status, fetched.Error);

        IncidentState? started;
        lock (store)
        {
            project.Rounds.Add(round);
            started = UpdateIncidents(project, round);
        }

        if (started is not null)
        {
            var alerts = await SendAlerts(project, started.Dto.Title!, cancellationToken);
            lock (store) started.Dto.Alerts = alerts;
        }
        return round;
    }

    /// <summary>
    /// Starts, changes or ends the automatic incident of the project after a check; returns the one it started.
    /// </summary>
    private IncidentState? UpdateIncidents(ProjectState project, CheckRound round)
    {
        var ongoing = project.Incidents.LastOrDefault(i => i.IsAutomatic && i.Dto.EndedAt is null);
        var health = HealthOf(round.Status);
        var what = round.Error ?? (round.HttpStatus is { } code and not (>= 200 and < 400) ? $"HTTP {code}" : $"{round.DurationMs} ms");

        if (health is ProjectHealth.Healthy)
        {
            if (ongoing is not null)
            {
                ongoing.Dto.EndedAt = round.At;
                ongoing.Dto.Version++;
                ongoing.Dto.Updates = [.. ongoing.Dto.Updates, new() { Phase = ProjectIncidentPhase.Resolved, Text = $"The home page answers again ({what}).", Author = "Fabric", At = round.At }];
            }
            return null;
        }

        if (ongoing is not null)
        {
            if (ongoing.Dto.Impact != health)
            {
                ongoing.Dto.Impact = health;
                ongoing.Dto.Title = IncidentTitle(health);
                ongoing.Dto.Version++;
            }
            return null;
        }

        var incident = new IncidentState { Kind = ProjectIncidentKind.Incident, IsAutomatic = true };
        incident.Dto.Title = IncidentTitle(health);
        incident.Dto.Impact = health;
        incident.Dto.StartedAt = round.At;
        incident.Dto.DuringMaintenance = InMaintenance(project, round.At);
        incident.Dto.CheckTitles = [HomeCheckTitle];
        incident.Dto.AgentPrompt = $"The home page of {project.Project.Address} {(health is ProjectHealth.Down ? "fails" : "is slow")} since {round.At:u} ({what}). Find the cause and fix it.";
        incident.Dto.Updates = [new() { Phase = ProjectIncidentPhase.Investigating, Text = $"{HomeCheckTitle}: {what}.", Author = "Fabric", At = round.At }];
        project.Incidents.Add(incident);
        return incident;
    }

    private static string IncidentTitle(ProjectHealth health) => health is ProjectHealth.Down ? $"{HomeCheckTitle} does not answer" : $"{HomeCheckTitle} is slow";

    /// <summary>
    /// Sends an alert along each route of the project: e-mail, SMS and push are taken as sent when
    /// their target is known; webhooks (on this machine) are posted.
    /// </summary>
    public async Task<ProjectAlertDto[]> SendAlerts(ProjectState project, string text, CancellationToken cancellationToken)
    {
        ProjectAlertRouteDto[] routes;
        bool pushEnabled;
        lock (store)
        {
            routes = [.. project.AlertRoutes.OrderBy(r => r.Step)];
            pushEnabled = store.NotificationsEnabled.GetValueOrDefault(store.User.Id);
        }

        var alerts = new List<ProjectAlertDto>();
        foreach (var route in routes)
        {
            var isUser = route.UserId == store.User.Id;
            var alert = new ProjectAlertDto { Channel = route.Channel, SentAt = DateTimeOffset.UtcNow };
            switch (route.Channel)
            {
                case ProjectAlertChannel.Email:
                    alert.Target = isUser ? store.User.Email : route.Address;
                    alert.Problem = string.IsNullOrEmpty(alert.Target) ? ProjectAlertProblem.MissingEmail : null;
                    break;
                case ProjectAlertChannel.Sms:
                    alert.Target = route.Address;
                    alert.Problem = string.IsNullOrEmpty(alert.Target) ? ProjectAlertProblem.MissingPhoneNumber : null;
                    break;
                case ProjectAlertChannel.Push:
                    alert.Target = isUser ? store.User.UserName : null;
                    alert.Problem = isUser && pushEnabled ? null : ProjectAlertProblem.MissingTarget;
                    break;
                default:
                    alert.Target = route.Address;
                    (alert.Problem, alert.ProblemStatusCode) = await PostWebhook(route, $"{project.Project.Name}: {text}", cancellationToken);
                    break;
            }
            alert.Succeeded = alert.Problem is null;
            alerts.Add(alert);
        }
        return [.. alerts];
    }

    private async Task<(ProjectAlertProblem?, int?)> PostWebhook(ProjectAlertRouteDto route, string text, CancellationToken cancellationToken)
    {
        if (Uri.TryCreate(route.Address, UriKind.Absolute, out var uri) is false || uri.Scheme is not ("http" or "https") || uri.IsLoopback is false)
            return (ProjectAlertProblem.InvalidWebhook, null);

        object body = route.WebhookFormat is ProjectWebhookFormat.Discord ? new { content = text } : new { text };
        try
        {
            using var response = await httpClientFactory.CreateClient(ClientName).PostAsJsonAsync(uri, body, cancellationToken);
            return response.IsSuccessStatusCode ? (null, null) : (ProjectAlertProblem.WebhookRejected, (int)response.StatusCode);
        }
        catch (Exception exp) when (exp is HttpRequestException or TaskCanceledException && cancellationToken.IsCancellationRequested is false)
        {
            return (ProjectAlertProblem.WebhookRejected, null);
        }
    }

    public static ProjectHealth HealthOf(HealthCheckStatus status) => status switch
    {
        HealthCheckStatus.Healthy => ProjectHealth.Healthy,
        HealthCheckStatus.Degraded => ProjectHealth.Degraded,
        _ => ProjectHealth.Down,
    };

    public static bool InMaintenance(ProjectState project, DateTimeOffset at)
        => project.Windows.Any(w => w.RepeatsWeekly
            ? (at - w.StartsAt).TotalDays >= 0 && ((at - w.StartsAt).TotalMinutes % (7 * 24 * 60)) < w.Minutes
            : w.StartsAt <= at && at < w.EndsAt);

    /// <summary>
    /// The spans in which the home page was down or slow, from the checks.
    /// </summary>
    public static List<ProjectHealthPeriodDto> PeriodsOf(ProjectState project)
    {
        var periods = new List<ProjectHealthPeriodDto>();
        ProjectHealthPeriodDto? open = null;
        foreach (var round in project.Rounds)
        {
            var health = HealthOf(round.Status);
            if (open is not null && open.Health != health)
            {
                open.EndedAt = round.At;
                open = null;
            }
            if (open is null && health is not ProjectHealth.Healthy)
            {
                open = new() { Part = HomeCheckTitle, CheckKey = HomeCheckKey, Title = HomeCheckTitle, Description = project.Project.Address, Health = health, Status = round.Status, StartedAt = round.At };
                periods.Add(open);
            }
        }
        return periods;
    }

    /// <summary>
    /// Minutes of the periods of that health between from and to (an ongoing period lasts until now).
    /// </summary>
    public static double MinutesOf(IEnumerable<ProjectHealthPeriodDto> periods, ProjectHealth health, DateTimeOffset from, DateTimeOffset to, DateTimeOffset now)
        => periods.Where(p => p.Health == health)
            .Select(p => (Min(Min(p.EndedAt ?? now, now), to) - Max(p.StartedAt, from)).TotalMinutes)
            .Where(minutes => minutes > 0)
            .Sum();

    public static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;
    public static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var every = configuration.GetValue("Monitoring:CheckEverySeconds", 60);
        if (every <= 0) return;

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(every));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            ProjectState[] projects;
            lock (store) projects = [.. store.Projects.Values.Where(p => p.Project.ConnectionStatus is not ProjectConnectionStatus.Disconnected)];
            foreach (var project in projects)
            {
                try
                {
                    await Check(project, stoppingToken);
                }
                catch (Exception exp) when (exp is not OperationCanceledException)
                {
                    logger.LogWarning(exp, "Checking {Address} failed.", project.Project.Address);
                }
            }
        }
    }

    [GeneratedRegex("<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitleRegex();
}
