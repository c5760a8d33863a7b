using System.Text.RegularExpressions;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using static Bit.Fabric.Server.ProjectMonitor;

namespace Bit.Fabric.Server;

/// <summary>
/// The public status page of a project: its settings as the owner sees them, and what anyone
/// opening /status/{slug} is shown. Called with the store locked.
/// </summary>
public static partial class StatusViews
{
    public const string DefaultLanguage = "en-US";

    /// <summary>
    /// The status page a project starts with: one component for the app, shown under a slug made from the project's name.
    /// </summary>
    public static StatusPageSettingsDto Initial(FabricStore store, Guid projectId, string? name)
    {
        var slug = SlugRegex().Replace((name ?? "").ToLowerInvariant(), "-").Trim('-');
        slug = slug.Length < 3 ? "status" : slug[..Math.Min(slug.Length, 40)].Trim('-');
        var unique = slug;
        for (var i = 2; store.Projects.Values.Any(p => p.StatusPage.Slug == unique); i++) unique = $"{slug}-{i}";
        return new()
        {
            ProjectId = projectId,
            Slug = unique,
            Languages = [DefaultLanguage],
            Components = [new() { Id = Guid.NewGuid(), Name = new() { [DefaultLanguage] = name ?? "App" }, CheckKeys = [HomeCheckKey], IsShown = true }],
        };
    }

    public static StatusPageSettingsDto Settings(ProjectState state, string appAddress)
    {
        var page = state.StatusPage;
        page.PublicUrl = new Uri(new Uri(appAddress), $"status/{page.Slug}").ToString();
        page.Checks = ProjectViews.Checks(state);
        page.FollowerCount = state.Followers.Count;
        return page;
    }

    public static bool IsValidSlug(string? slug) => slug is { Length: >= 3 and <= 63 }
        && slug.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-') && slug[0] != '-' && slug[^1] != '-';

    public static PublicStatusDto Public(ProjectState state, string? language)
    {
        var now = DateTimeOffset.UtcNow;
        var page = state.StatusPage;
        var last = state.Rounds.LastOrDefault();
        var periods = PeriodsOf(state).Where(p => (p.EndedAt ?? now) > now.AddDays(-90)).ToArray();
        var watchesHome = page.Components.Where(c => c.CheckKeys.Contains(HomeCheckKey)).Select(c => c.Id).ToArray();
        var day = state.Rounds.Where(r => r.At > now.AddDays(-1) && r.DurationMs is not null).Select(r => r.DurationMs!.Value).Order().ToArray();

        // A post is read in the visitor's language, else in the page's main one (a fallback).
        PublicIncidentUpdateDto ToPublicUpdate(IncidentState incident, ProjectIncidentUpdateDto update)
        {
            var texts = incident.Texts.GetValueOrDefault(update);
            var exact = language is not null ? texts?.GetValueOrDefault(language) : null;
            return new() { Phase = update.Phase, Text = exact ?? update.Text, IsFallback = texts is not null && exact is null, At = update.At };
        }

        PublicIncidentDto ToPublic(IncidentState incident) => new()
        {
            Id = incident.Dto.Id,
            Kind = incident.Kind,
            Title = (incident.Titles.Count > 0 ? NameIn(incident.Titles, language) : null) ?? incident.Dto.Title,
            Impact = incident.Dto.Impact,
            StartedAt = incident.Dto.StartedAt,
            EndedAt = incident.Dto.EndedAt,
            ComponentIds = incident.IsAutomatic ? watchesHome : incident.ComponentIds,
            Updates = [.. incident.Dto.Updates.OrderByDescending(u => u.At).Select(u => ToPublicUpdate(incident, u))],
        };

        // A part is as bad as its check or the worst incident still open on it.
        var active = state.Incidents.Where(i => i.Dto.EndedAt is null && i.Kind is ProjectIncidentKind.Incident).ToArray();
        var checkState = last is null ? ProjectHealth.NoData : HealthOf(last.Status);
        ProjectHealth StateOf(StatusComponentDto component) => active
            .Where(i => (i.IsAutomatic ? watchesHome : i.ComponentIds).Contains(component.Id)).Select(i => i.Dto.Impact)
            .Append(component.CheckKeys.Contains(HomeCheckKey) ? checkState : ProjectHealth.NoData).Max();

        return new()
        {
            Name = state.Settings.Name,
            IconId = state.Project.IconId,
            AppAddress = state.Project.Address,
            SupportAddress = page.SupportAddress,
            State = active.Select(i => i.Dto.Impact).Append(checkState).Max(),
            InMaintenance = InMaintenance(state, now),
            CheckedAt = last?.At,
            WatchedSince = state.Project.CreatedOn,
            MedianResponseMs = page.ShowsResponseTime && day.Length > 0 ? day[day.Length / 2] : null,
            Languages = page.Languages,
            Components = [.. page.Components.Where(c => c.IsShown).Select(c => new PublicComponentDto
            {
                Id = c.Id,
                Name = NameIn(c.Name, language),
                State = StateOf(c),
                Stretches = c.CheckKeys.Contains(HomeCheckKey) ? [.. periods.Select(p => new PublicStretchDto { From = p.StartedAt, To = p.EndedAt, Impact = p.Health })] : [],
            })],
            Active = [.. state.Incidents.Where(i => i.Dto.EndedAt is null).Select(ToPublic)],
            History = [.. state.Incidents.Where(i => i.Dto.EndedAt > now.AddDays(-90)).OrderByDescending(i => i.Dto.StartedAt).Select(ToPublic)],
            Maintenance = [.. state.Windows.Where(w => w.RepeatsWeekly || w.EndsAt > now).Select(w => new PublicMaintenanceDto { Title = w.Title, StartsAt = w.StartsAt, EndsAt = w.EndsAt, RepeatsWeekly = w.RepeatsWeekly })],
        };
    }

    /// <summary>
    /// The text in the asked language, else its parent language, else the default one, else any.
    /// </summary>
    public static string? NameIn(Dictionary<string, string> names, string? language)
        => (language is not null && names.TryGetValue(language, out var exact) ? exact : null)
            ?? names.FirstOrDefault(n => language is not null && n.Key.Split('-')[0].Equals(language.Split('-')[0], StringComparison.OrdinalIgnoreCase)).Value
            ?? (names.TryGetValue(DefaultLanguage, out var fallback) ? fallback : null)
            ?? names.Values.FirstOrDefault();

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex SlugRegex();
}
