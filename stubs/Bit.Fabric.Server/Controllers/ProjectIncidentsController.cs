using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// The incidents, history, settings, maintenance windows and alert routes of a project.
/// </summary>
[Authorize(Policy = "TENANT_SELECTED")]
public class ProjectIncidentsController : AppControllerBase, IProjectIncidentsController
{
    [HttpGet]
    public Task<ProjectIncidentDto[]> GetIncidents(Guid projectId, CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(ProjectOf(projectId).Incidents.Select(i => i.Dto).OrderByDescending(i => i.StartedAt).ToArray());
    }

    [HttpPost]
    public Task<ProjectIncidentDto> Acknowledge(Guid id, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            var incident = IncidentOf(id).Dto;
            if (incident.AcknowledgedAt is null)
            {
                incident.AcknowledgedAt = DateTimeOffset.UtcNow;
                incident.AcknowledgedBy = Store.User.FullName ?? Store.User.UserName;
                incident.Version++;
            }
            return Task.FromResult(incident);
        }
    }

    [HttpPost]
    public Task<ProjectIncidentDto> PostUpdate(ProjectIncidentUpdateRequestDto request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Text))
            throw new KnownException("Write what changed.");
        lock (Store)
        {
            var incident = IncidentOf(request.IncidentId);
            AddUpdate(incident, request.Version, request.Phase, request.Text, Store.User.FullName ?? Store.User.UserName);
            return Task.FromResult(incident.Dto);
        }
    }

    /// <summary>
    /// Adds a note in the given phase (Resolved ends the incident). The version is the one the
    /// sender last saw; a changed incident is not overwritten. Call with the store locked.
    /// </summary>
    public static void AddUpdate(IncidentState incident, int version, ProjectIncidentPhase phase, string? text, string author, Dictionary<string, string>? texts = null)
    {
        if (version != incident.Dto.Version)
            throw new ConflictException("The incident was changed meanwhile; reload it and post again.");
        var now = DateTimeOffset.UtcNow;
        var update = new ProjectIncidentUpdateDto { Phase = phase, Text = text?.Trim(), Author = author, At = now };
        incident.Dto.Updates = [.. incident.Dto.Updates, update];
        if (texts is { Count: > 0 })
            incident.Texts[update] = texts;
        if (phase is ProjectIncidentPhase.Resolved)
            incident.Dto.EndedAt ??= now;
        incident.Dto.Version++;
    }

    [HttpPost]
    public Task<ProjectHistoryDto> GetHistory(ProjectHistoryRequestDto request, CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(ProjectViews.History(ProjectOf(request.ProjectId), request.From, request.To));
    }

    [HttpGet]
    public Task<ProjectSettingsDto> GetSettings(Guid projectId, CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(ProjectOf(projectId).Settings);
    }

    [HttpPost]
    public Task<ProjectSettingsDto> SaveSettings(ProjectSettingsDto settings, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(settings.Name))
            throw new KnownException("Give the project a name.");
        lock (Store)
        {
            var project = ProjectOf(settings.ProjectId);
            // Who approved the link is the server's to say, not the sender's.
            settings.Name = settings.Name.Trim();
            settings.ApprovedBy = project.Settings.ApprovedBy;
            settings.ApprovedOn = project.Settings.ApprovedOn;
            project.Settings = settings;
            return Task.FromResult(settings);
        }
    }

    [HttpGet]
    public Task<ProjectMaintenanceWindowDto[]> GetMaintenanceWindows(Guid projectId, CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(ProjectOf(projectId).Windows.OrderBy(w => w.StartsAt).ToArray());
    }

    [HttpPost]
    public Task<ProjectMaintenanceWindowDto> AddMaintenanceWindow(MaintenanceWindowRequestDto request, CancellationToken cancellationToken)
    {
        if (request.EndsAt <= request.StartsAt)
            throw new KnownException("A maintenance window ends after it starts.");
        if (request.RepeatsWeekly && request.EndsAt - request.StartsAt >= TimeSpan.FromDays(7))
            throw new KnownException("A weekly window is shorter than a week.");
        lock (Store)
        {
            var window = new ProjectMaintenanceWindowDto
            {
                Id = Guid.NewGuid(),
                Version = 1,
                ProjectId = ProjectOf(request.ProjectId).Id,
                Title = request.Title?.Trim(),
                StartsAt = request.StartsAt,
                EndsAt = request.EndsAt,
                RepeatsWeekly = request.RepeatsWeekly,
                Minutes = (request.EndsAt - request.StartsAt).TotalMinutes,
            };
            Store.Projects[window.ProjectId].Windows.Add(window);
            return Task.FromResult(window);
        }
    }

    [HttpPost]
    public Task DeleteMaintenanceWindow(Guid id, int version, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            var project = TenantProjects.FirstOrDefault(p => p.Windows.Any(w => w.Id == id))
                ?? throw new ResourceNotFoundException("The maintenance window was not found.");
            var window = project.Windows.Single(w => w.Id == id);
            if (window.Version != version)
                throw new ConflictException("The maintenance window was changed meanwhile; reload it.");
            project.Windows.Remove(window);
        }
        return Task.CompletedTask;
    }

    [HttpGet]
    public Task<ProjectAlertSettingsDto> GetAlertSettings(Guid projectId, CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(AlertSettings(ProjectOf(projectId)));
    }

    [HttpPost]
    public Task<ProjectAlertSettingsDto> SaveAlertSettings(ProjectAlertSettingsDto settings, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            var project = ProjectOf(settings.ProjectId);
            foreach (var route in settings.Routes)
            {
                if (route.UserId is { } userId && userId != Store.User.Id)
                    throw new KnownException("An alert goes to a member of the team.");
                route.UserName = route.UserId is null ? null : Store.User.FullName ?? Store.User.UserName;
            }
            project.AlertRoutes = [.. settings.Routes.OrderBy(r => r.Step)];
            return Task.FromResult(AlertSettings(project));
        }
    }

    [HttpPost]
    public async Task<ProjectAlertDto[]> SendTestAlert(Guid projectId, CancellationToken cancellationToken)
    {
        ProjectState project;
        lock (Store) project = ProjectOf(projectId);
        return await Monitor.SendAlerts(project, "This is a test alert.", cancellationToken);
    }

    private ProjectAlertSettingsDto AlertSettings(ProjectState project) => new()
    {
        ProjectId = project.Id,
        Routes = project.AlertRoutes,
        Members = [new() { UserId = Store.User.Id, Name = Store.User.FullName ?? Store.User.UserName, HasEmail = Store.User.Email is not null }],
    };

    private IncidentState IncidentOf(Guid id)
        => TenantProjects.SelectMany(p => p.Incidents).FirstOrDefault(i => i.Dto.Id == id)
            ?? throw new ResourceNotFoundException("The incident was not found.");
}
