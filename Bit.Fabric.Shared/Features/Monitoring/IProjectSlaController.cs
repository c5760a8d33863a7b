using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Shared.Features.Monitoring;

/// <summary>
/// The SLA of a project: its settings and monthly reports. Called at api/v1/ProjectSla/{Action}.
/// </summary>
public interface IProjectSlaController : IAppController
{
    [HttpGet]
    Task<ProjectSlaSettingsDto> GetSettings(Guid projectId, CancellationToken cancellationToken);

    Task<ProjectSlaSettingsDto> SaveSettings(ProjectSlaSettingsDto settings, CancellationToken cancellationToken);

    Task<ProjectSlaReportDto> GetReport(ProjectSlaRequestDto request, CancellationToken cancellationToken);
}
