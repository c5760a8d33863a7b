using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// The public status page of a project: its settings, host name and posts.
/// </summary>
[Authorize(Policy = "TENANT_SELECTED")]
public class StatusPagesController : AppControllerBase, IStatusPagesController
{
    [HttpGet]
    public Task<StatusPageSettingsDto> GetStatusPage(Guid projectId, CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(StatusViews.Settings(ProjectOf(projectId), AppAddress));
    }

    [HttpPost]
    public Task<StatusPageSettingsDto> SaveStatusPage(StatusPageSettingsDto statusPage, CancellationToken cancellationToken)
    {
        var slug = statusPage.Slug?.Trim().ToLowerInvariant();
        if (StatusViews.IsValidSlug(slug) is false)
            throw new KnownException("The address of the status page is 3 to 63 lowercase letters, digits and dashes.");
        if (statusPage.Languages.Length == 0)
            throw new KnownException("A status page shows at least one language.");
        lock (Store)
        {
            var project = ProjectOf(statusPage.ProjectId);
            if (Store.Projects.Values.Any(p => p != project && p.StatusPage.Slug == slug))
                throw new ConflictException($"The address /status/{slug} is taken.");

            foreach (var component in statusPage.Components.Where(c => c.Id == Guid.Empty))
                component.Id = Guid.NewGuid();
            statusPage.Slug = slug;
            statusPage.SupportAddress = string.IsNullOrWhiteSpace(statusPage.SupportAddress) ? null : statusPage.SupportAddress.Trim();
            // The host name and followers change only through their own calls.
            statusPage.CustomHostname = project.StatusPage.CustomHostname;
            statusPage.CustomHostnameState = project.StatusPage.CustomHostnameState;
            statusPage.CnameTarget = project.StatusPage.CnameTarget;
            statusPage.FollowerCount = project.StatusPage.FollowerCount;
            project.StatusPage = statusPage;
            return Task.FromResult(StatusViews.Settings(project, AppAddress));
        }
    }

    /// <summary>
    /// The stand-in does not look the host name up: it stays pending until disconnected.
    /// </summary>
    [HttpPost]
    public Task<StatusPageSettingsDto> ConnectCustomHostname(ConnectCustomHostnameRequestDto request, CancellationToken cancellationToken)
    {
        var hostname = request.Hostname.Trim().TrimEnd('.').ToLowerInvariant();
        if (Uri.CheckHostName(hostname) is not UriHostNameType.Dns || hostname.Contains('.') is false)
            throw new KnownException($"\"{request.Hostname}\" is not a host name.");
        lock (Store)
        {
            var project = ProjectOf(request.ProjectId);
            project.StatusPage.CustomHostname = hostname;
            project.StatusPage.CustomHostnameState = "pending";
            project.StatusPage.CnameTarget = new Uri(AppAddress).Host;
            return Task.FromResult(StatusViews.Settings(project, AppAddress));
        }
    }

    [HttpPost]
    public Task<StatusPageSettingsDto> RefreshCustomHostname(Guid projectId, CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(StatusViews.Settings(ProjectOf(projectId), AppAddress));
    }

    [HttpPost]
    public Task<StatusPageSettingsDto> DisconnectCustomHostname(Guid projectId, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            var project = ProjectOf(projectId);
            project.StatusPage.CustomHostname = project.StatusPage.CustomHostnameState = project.StatusPage.CnameTarget = null;
            return Task.FromResult(StatusViews.Settings(project, AppAddress));
        }
    }

    /// <summary>
    /// No translator stands behind the stand-in: each draft is the text as written, for the user to translate.
    /// </summary>
    [HttpPost]
    public Task<Dictionary<string, string>> DraftTranslations(DraftTranslationsRequestDto request, CancellationToken cancellationToken)
        => Task.FromResult(request.ToCultures.Distinct().ToDictionary(culture => culture, _ => request.Text));

    /// <summary>
    /// Posts on the status page: a new incident, announcement or notice, or an update of one.
    /// </summary>
    [HttpPost]
    public Task Post(StatusPostRequestDto request, CancellationToken cancellationToken)
    {
        var author = Store.User.FullName ?? Store.User.UserName;
        lock (Store)
        {
            var project = ProjectOf(request.ProjectId);
            // The page's first language is its main one: the post is read in it where a visitor's language is missing.
            var main = project.StatusPage.Languages.FirstOrDefault() ?? StatusViews.DefaultLanguage;
            var (title, text) = (StatusViews.NameIn(request.Title, main), StatusViews.NameIn(request.Text, main));
            if (request.IncidentId is { } incidentId)
            {
                var incident = project.Incidents.FirstOrDefault(i => i.Dto.Id == incidentId)
                    ?? throw new ResourceNotFoundException("The incident was not found.");
                ProjectIncidentsController.AddUpdate(incident, request.Version, request.Phase, text, author, request.Text);
                TellFollowers(project, incident, request);
                return Task.CompletedTask;
            }

            if (string.IsNullOrWhiteSpace(title))
                throw new KnownException("Give the post a title.");
            var posted = new IncidentState { Kind = request.Kind, ComponentIds = request.ComponentIds, Titles = request.Title };
            posted.Dto.Title = title.Trim();
            posted.Dto.Impact = request.Impact;
            posted.Dto.StartedAt = DateTimeOffset.UtcNow;
            posted.Dto.DuringMaintenance = ProjectMonitor.InMaintenance(project, posted.Dto.StartedAt);
            posted.Dto.Version = 0;
            ProjectIncidentsController.AddUpdate(posted, 0, request.Phase, text, author, request.Text);
            project.Incidents.Add(posted);
            TellFollowers(project, posted, request);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A post that notifies followers is recorded for each of them, in their language: the stand-in does
    /// not reach the browsers' push services.
    /// </summary>
    private static void TellFollowers(ProjectState project, IncidentState incident, StatusPostRequestDto request)
    {
        if (request.NotifiesFollowers is false)
            return;
        foreach (var (endpoint, (_, language)) in project.Followers)
            project.ToldFollowers.Add((endpoint, StatusViews.NameIn(incident.Titles, language) ?? incident.Dto.Title, StatusViews.NameIn(request.Text, language)));
    }
}
