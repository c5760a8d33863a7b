/*
 * Declares the incidents API that the client calls through a proxy. Only the reads marked
 * [HttpGet] are GET, taking projectId in the query string, and every other method is POST.
 * Project-level calls take a projectId, while Acknowledge and DeleteMaintenanceWindow take the
 * record's own id.
 */
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Shared.Features.Monitoring;

/// <summary>
/// The incidents, history, settings, maintenance windows and alerts of a project. Called at api/v1/ProjectIncidents/{Action}.
/// </summary>
public interface IProjectIncidentsController : IAppController
{
    [HttpGet]
    Task<ProjectIncidentDto[]> GetIncidents(Guid projectId, CancellationToken cancellationToken);

    Task<ProjectIncidentDto> Acknowledge(Guid id, CancellationToken cancellationToken);

    Task<ProjectIncidentDto> PostUpdate(ProjectIncidentUpdateRequestDto request, CancellationToken cancellationToken);

    /// <summary>
    /// This is a POST, not a GET, because the request is a class and so travels as the JSON body.
    /// </summary>
    Task<ProjectHistoryDto> GetHistory(ProjectHistoryRequestDto request, CancellationToken cancellationToken);

    [HttpGet]
    Task<ProjectSettingsDto> GetSettings(Guid projectId, CancellationToken cancellationToken);

    Task<ProjectSettingsDto> SaveSettings(ProjectSettingsDto settings, CancellationToken cancellationToken);

    [HttpGet]
    Task<ProjectMaintenanceWindowDto[]> GetMaintenanceWindows(Guid projectId, CancellationToken cancellationToken);

    Task<ProjectMaintenanceWindowDto> AddMaintenanceWindow(MaintenanceWindowRequestDto request, CancellationToken cancellationToken);

    /// <summary>
    /// Neither parameter is a class type, so both id and version go in the query string of the
    /// POST.
    /// </summary>
    Task DeleteMaintenanceWindow(Guid id, int version, CancellationToken cancellationToken);

    [HttpGet]
    Task<ProjectAlertSettingsDto> GetAlertSettings(Guid projectId, CancellationToken cancellationToken);

    Task<ProjectAlertSettingsDto> SaveAlertSettings(ProjectAlertSettingsDto settings, CancellationToken cancellationToken);

    Task<ProjectAlertDto[]> SendTestAlert(Guid projectId, CancellationToken cancellationToken);
}
