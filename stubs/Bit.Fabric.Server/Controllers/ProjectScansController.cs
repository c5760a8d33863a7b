using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// The scans of a project. A run fetches the home page once, records it as a check and makes
/// every scan from it (see ProjectScanner); runs are at least Monitoring:ScanEveryMinutes apart.
/// </summary>
[Authorize(Policy = "TENANT_SELECTED")]
public class ProjectScansController : AppControllerBase, IProjectScansController
{
    private TimeSpan ScanEvery => TimeSpan.FromMinutes(Configuration.GetValue("Monitoring:ScanEveryMinutes", 5.0));

    [HttpGet]
    public Task<ProjectScansDto> GetScans(Guid projectId, CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(ScansOf(ProjectOf(projectId)));
    }

    [HttpGet]
    public Task<ProjectScanDto> GetScan(Guid id, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            return Task.FromResult(TenantProjects.SelectMany(p => p.Scans).FirstOrDefault(s => s.Id == id)
                ?? throw new ResourceNotFoundException("The scan was not found."));
        }
    }

    /// <summary>
    /// The runs, newest first, with their counts but without their findings (GetScan has those).
    /// </summary>
    [HttpPost]
    public Task<ProjectScanDto[]> GetHistory(ProjectScanRequestDto request, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            return Task.FromResult(ProjectOf(request.ProjectId).Scans.OrderByDescending(s => s.RequestedAt)
                .Select(s => new ProjectScanDto
                {
                    Id = s.Id, Kind = s.Kind, Trigger = s.Trigger, ApplicationVersion = s.ApplicationVersion, RequestedAt = s.RequestedAt, StartedAt = s.StartedAt,
                    FinishedAt = s.FinishedAt, ExpiresAt = s.ExpiresAt, Outcome = s.Outcome, Verdict = s.Verdict, Score = s.Score, Grade = s.Grade,
                    UrgentCount = s.UrgentCount, ImportantCount = s.ImportantCount, ImprovementCount = s.ImprovementCount,
                }).ToArray());
        }
    }

    [HttpPost]
    public Task<ProjectScansDto> RunNow(ProjectScanRequestDto request, CancellationToken cancellationToken)
    {
        var requestedAt = DateTimeOffset.UtcNow;
        var queued = ProjectScanner.Kinds.Select(kind => new ProjectScanDto { Id = Guid.NewGuid(), Kind = kind, Trigger = ProjectScanTrigger.Manual, RequestedAt = requestedAt }).ToArray();
        ProjectState project;
        lock (Store)
        {
            project = ProjectOf(request.ProjectId);
            if (CanRunAgainAt(project) is { } at && at > DateTimeOffset.UtcNow)
                throw new ConflictException($"The scans ran a moment ago; run them again after {at:t} UTC.");
            project.Scans.AddRange(queued);
        }

        // The scans run after the answer: the app shows them as pending and polls until they are done.
        var (store, monitor, slowMs) = (Store, Monitor, Configuration.GetValue("Monitoring:SlowMs", 2000));
        _ = Task.Run(async () =>
        {
            var page = await monitor.Fetch(new Uri(project.Project.Address!), CancellationToken.None);
            await monitor.Record(project, page, CancellationToken.None);
            var scans = ProjectScanner.Run(page, ProjectScanTrigger.Manual, requestedAt, slowMs);
            lock (store)
            {
                project.Scans.RemoveAll(queued.Contains);
                project.Scans.AddRange(scans);
            }
        });

        lock (Store) return Task.FromResult(ScansOf(project));
    }

    [HttpGet]
    public Task<ProjectScanSettingsDto> GetSettings(Guid projectId, CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(ProjectOf(projectId).ScanSettings);
    }

    [HttpPost]
    public Task<ProjectScanSettingsDto> SaveSettings(ProjectScanSettingsDto settings, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            ProjectOf(settings.ProjectId).ScanSettings = settings;
            return Task.FromResult(settings);
        }
    }

    [HttpPost]
    public Task ReportWrong(ReportWrongFindingRequestDto request, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            var finding = TenantProjects.SelectMany(p => p.Scans).SelectMany(s => s.Findings).FirstOrDefault(f => f.Id == request.FindingId)
                ?? throw new ResourceNotFoundException("The finding was not found.");
            finding.IsReportedWrong = true;
        }
        return Task.CompletedTask;
    }

    private DateTimeOffset? CanRunAgainAt(ProjectState project)
        => project.Scans.Where(s => s.Trigger is ProjectScanTrigger.Manual).Select(s => (DateTimeOffset?)s.RequestedAt).Max() + ScanEvery;

    private ProjectScansDto ScansOf(ProjectState project) => new()
    {
        Address = project.Project.Address,
        CanRunAgainAt = CanRunAgainAt(project),
        Latest = [.. ProjectScanner.Latest(project)],
        Pending = [.. project.Scans.Where(s => s.FinishedAt is null)],
        Settings = project.ScanSettings,
    };
}
