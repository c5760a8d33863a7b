using System.Globalization;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Attachments;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// The watched projects of the current tenant: found by address, linked, listed, exported, removed.
/// </summary>
[Authorize(Policy = "TENANT_SELECTED")]
public class ProjectsController : AppControllerBase, IProjectsController
{
    [HttpGet]
    public Task<List<ProjectDto>> GetCurrentTenantProjects(CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(TenantProjects.OrderBy(p => p.Project.CreatedOn).Select(ProjectViews.Describe).ToList());
    }

    [HttpGet]
    public Task<ProjectDetailsDto> GetProject(Guid id, CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(ProjectViews.Details(ProjectOf(id)));
    }

    [HttpPost]
    public async Task<AddressProbeResultDto> ProbeAddress(ProbeAddressRequestDto request, CancellationToken cancellationToken)
    {
        var address = ProjectMonitor.ParseAddress(request.Address);
        var page = await Monitor.Fetch(address, cancellationToken);
        lock (Store)
        {
            return new()
            {
                // A Blazor app loads the framework's script from _framework/.
                Outcome = page.Error is not null ? AddressProbeOutcome.NoAnswer : page.IsSuccess && page.Html.Contains("_framework/blazor", StringComparison.OrdinalIgnoreCase) ? AddressProbeOutcome.Found : AddressProbeOutcome.NotABitApp,
                Address = address.ToString(),
                ServerAddress = address.GetLeftPart(UriPartial.Authority) + "/",
                AppTitle = ProjectMonitor.TitleOf(page.Html),
                IsAlreadyAdded = TenantProjects.Any(p => p.Project.Address == address.ToString()),
            };
        }
    }

    /// <summary>
    /// The stand-in approves the link at once: the authorize address is the app's own callback page
    /// carrying the state and code that CompleteConnect takes.
    /// </summary>
    [HttpPost]
    public Task<StartConnectResponseDto> StartConnect(StartConnectRequestDto request, CancellationToken cancellationToken)
    {
        var address = ProjectMonitor.ParseAddress(request.Address);
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (Store) Store.PendingConnects[state] = new(TenantId, address.ToString(), request.Name, code, UserId);

        var callback = request.LocalHttpPort is { } port ? $"http://127.0.0.1:{port}/" : AppAddress;
        return Task.FromResult(new StartConnectResponseDto
        {
            AuthorizeUrl = new Uri(new Uri(callback), $"projects/add/callback?state={state}&code={code}&iss={Uri.EscapeDataString(address.GetLeftPart(UriPartial.Authority))}").ToString()
        });
    }

    [HttpPost]
    public async Task<ProjectDto> CompleteConnect(CompleteConnectRequestDto request, CancellationToken cancellationToken)
    {
        PendingConnect? pending;
        lock (Store)
        {
            if (request.State is null || Store.PendingConnects.Remove(request.State, out pending) is false || pending.TenantId != TenantId)
                throw new KnownException("This link was not started here or was already used; add the project again.");
        }
        if (request.Error is not null)
            throw new KnownException($"The app did not approve the link: {request.Error}");
        if (request.Code != pending.Code)
            throw new KnownException("The approval does not match this link; add the project again.");

        var address = new Uri(pending.Address);
        var page = await Monitor.Fetch(address, cancellationToken);
        var icon = await Monitor.Fetch(new Uri(address, "/favicon.ico"), cancellationToken);

        ProjectState project;
        lock (Store)
        {
            var id = Guid.NewGuid();
            var name = string.IsNullOrWhiteSpace(pending.Name) ? ProjectMonitor.TitleOf(page.Html) ?? address.Host : pending.Name.Trim();
            project = new ProjectState
            {
                TenantId = pending.TenantId,
                Project = new()
                {
                    Id = id,
                    Address = pending.Address,
                    ServerAddress = address.GetLeftPart(UriPartial.Authority) + "/",
                    CreatedOn = DateTimeOffset.UtcNow,
                    ConnectionStatus = ProjectConnectionStatus.Connected,
                },
                Settings = new() { ProjectId = id, Name = name, TimeZoneId = request.TimeZoneId, ApprovedBy = Store.User.FullName ?? Store.User.UserName, ApprovedOn = DateTimeOffset.UtcNow },
                ScanSettings = new() { ProjectId = id },
                Sla = new() { ProjectId = id },
                AlertRoutes = [new() { Step = 0, Channel = ProjectAlertChannel.Email, UserId = pending.ApprovedBy, UserName = Store.User.FullName ?? Store.User.UserName }],
                StatusPage = StatusViews.Initial(Store, id, name),
            };
            if (icon.IsSuccess && icon.Headers.TryGetValue("Content-Type", out var type) && type.StartsWith("image/"))
            {
                // The status page shows the same icon until another is uploaded for it.
                Store.Attachments[(id, AttachmentKind.Icon)] = Store.Attachments[(id, AttachmentKind.MonitoringStatus)] = (icon.Body, type);
                project.Project.IconId = id;
            }
            Store.Projects[id] = project;
        }

        await Monitor.Record(project, page, cancellationToken);
        lock (Store) return ProjectViews.Describe(project);
    }

    [HttpPost]
    public Task<ProjectDto> SetLocations(ProjectLocationsRequestDto request, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            var project = ProjectOf(request.ProjectId);
            project.Project.Locations = [.. request.Locations.Distinct()];
            return Task.FromResult(ProjectViews.Describe(project));
        }
    }

    [HttpPost]
    public Task<ProjectPerformanceDto> GetPerformance(ProjectPerformanceRequestDto request, CancellationToken cancellationToken)
    {
        if (request.To <= request.From)
            throw new KnownException("The end of the span must come after its start.");
        lock (Store) return Task.FromResult(ProjectViews.Performance(ProjectOf(request.ProjectId), request));
    }

    [HttpPost]
    public Task<ProjectDto> Disconnect(Guid id, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            var project = ProjectOf(id);
            project.Project.ConnectionStatus = ProjectConnectionStatus.Disconnected;
            project.Settings.ApprovedBy = null;
            project.Settings.ApprovedOn = null;
            return Task.FromResult(ProjectViews.Describe(project));
        }
    }

    [HttpPost]
    public Task Delete(Guid id, CancellationToken cancellationToken)
    {
        lock (Store) Store.Projects.Remove(ProjectOf(id).Id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The project's history: CSV of its checks, or JSON of the project, its checks, incidents and maintenance windows.
    /// </summary>
    [HttpGet("{id:guid}/{format}")]
    public IActionResult ExportHistory(Guid id, string format)
    {
        lock (Store)
        {
            var project = ProjectOf(id);
            var name = $"history-{project.StatusPage.Slug}";
            if (format is "csv")
            {
                var csv = new StringBuilder("at,check,status,response_ms,http_status,error\n");
                foreach (var round in project.Rounds)
                    csv.AppendLine(string.Join(',', round.At.ToString("O", CultureInfo.InvariantCulture), ProjectMonitor.HomeCheckKey, round.Status, round.DurationMs, round.HttpStatus, SlaReports.Csv(round.Error ?? "")));
                return File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", name + ".csv");
            }
            if (format is "json")
            {
                var json = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    Project = ProjectViews.Describe(project),
                    Checks = project.Rounds,
                    Incidents = project.Incidents.Select(i => i.Dto),
                    MaintenanceWindows = project.Windows,
                }, JsonSerializerOptions.Web);
                return File(json, MediaTypeNames.Application.Json, name + ".json");
            }
            throw new KnownException("The history is exported as csv or json.");
        }
    }
}
