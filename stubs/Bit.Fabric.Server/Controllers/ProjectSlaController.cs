using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// The SLA of a project: its settings, the monthly report and the report as CSV or PDF.
/// </summary>
[Authorize(Policy = "TENANT_SELECTED")]
public class ProjectSlaController : AppControllerBase, IProjectSlaController
{
    [HttpGet]
    public Task<ProjectSlaSettingsDto> GetSettings(Guid projectId, CancellationToken cancellationToken)
    {
        lock (Store) return Task.FromResult(ProjectOf(projectId).Sla);
    }

    [HttpPost]
    public Task<ProjectSlaSettingsDto> SaveSettings(ProjectSlaSettingsDto settings, CancellationToken cancellationToken)
    {
        if (settings.TargetPercent is <= 0 or >= 100 || settings.PartialWeight is < 0 or > 1 || settings.DegradedWeight is < 0 or > 1)
            throw new KnownException("The target is a percent below 100 and the weights lie between 0 and 1.");
        lock (Store)
        {
            settings.Credits = [.. settings.Credits.OrderByDescending(c => c.BelowPercent)];
            ProjectOf(settings.ProjectId).Sla = settings;
            return Task.FromResult(settings);
        }
    }

    [HttpPost]
    public Task<ProjectSlaReportDto> GetReport(ProjectSlaRequestDto request, CancellationToken cancellationToken)
    {
        if (request.Month is < 1 or > 12)
            throw new KnownException("A month is 1 to 12.");
        lock (Store) return Task.FromResult(SlaReports.Report(ProjectOf(request.ProjectId), request.Year, request.Month));
    }

    [HttpGet("{id:guid}/{year:int}/{month:int}")]
    public IActionResult ExportCsv(Guid id, int year, int month)
    {
        var (lines, name) = Export(id, year, month);
        return File(Encoding.UTF8.GetBytes(string.Join('\n', lines) + "\n"), "text/csv", name + ".csv");
    }

    [HttpGet("{id:guid}/{year:int}/{month:int}")]
    public IActionResult ExportPdf(Guid id, int year, int month)
    {
        var (lines, name) = Export(id, year, month);
        return File(SlaReports.Pdf(lines), "application/pdf", name + ".pdf");
    }

    private (string[] Lines, string Name) Export(Guid id, int year, int month)
    {
        if (month is < 1 or > 12)
            throw new KnownException("A month is 1 to 12.");
        lock (Store)
        {
            var project = ProjectOf(id);
            return (SlaReports.Lines(SlaReports.Report(project, year, month), project.Settings.Name), $"sla-{project.StatusPage.Slug}-{year:D4}-{month:D2}");
        }
    }
}
