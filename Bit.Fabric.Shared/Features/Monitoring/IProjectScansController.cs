/*
 * Declares the scans API. GetScans and RunNow both answer with the whole scans tab
 * (ProjectScansDto), so after a manual run the client can show Latest, Pending and CanRunAgainAt
 * without another call.
 */
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Shared.Features.Monitoring;

/// <summary>
/// The scans of a project. Called at api/v1/ProjectScans/{Action}.
/// </summary>
public interface IProjectScansController : IAppController
{
    [HttpGet]
    Task<ProjectScansDto> GetScans(Guid projectId, CancellationToken cancellationToken);

    [HttpGet]
    Task<ProjectScanDto> GetScan(Guid id, CancellationToken cancellationToken);

    /// <summary>
    /// This POST names the project in its JSON body, unlike the GET reads that take projectId in
    /// the query.
    /// </summary>
    Task<ProjectScanDto[]> GetHistory(ProjectScanRequestDto request, CancellationToken cancellationToken);

    Task<ProjectScansDto> RunNow(ProjectScanRequestDto request, CancellationToken cancellationToken);

    [HttpGet]
    Task<ProjectScanSettingsDto> GetSettings(Guid projectId, CancellationToken cancellationToken);

    Task<ProjectScanSettingsDto> SaveSettings(ProjectScanSettingsDto settings, CancellationToken cancellationToken);

    Task ReportWrong(ReportWrongFindingRequestDto request, CancellationToken cancellationToken);
}
