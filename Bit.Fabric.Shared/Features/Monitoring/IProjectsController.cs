/*
 * Declares the projects API of the current tenant. Linking an app takes two calls: StartConnect
 * returns the URL where the owner approves, then CompleteConnect returns the linked project. Only
 * GetCurrentTenantProjects and GetProject are GET.
 */
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Shared.Features.Monitoring;

/// <summary>
/// The watched projects of the current tenant. Called at api/v1/Projects/{Action}.
/// </summary>
public interface IProjectsController : IAppController
{
    [HttpGet]
    Task<List<ProjectDto>> GetCurrentTenantProjects(CancellationToken cancellationToken);

    [HttpGet]
    Task<ProjectDetailsDto> GetProject(Guid id, CancellationToken cancellationToken);

    Task<AddressProbeResultDto> ProbeAddress(ProbeAddressRequestDto request, CancellationToken cancellationToken);

    Task<StartConnectResponseDto> StartConnect(StartConnectRequestDto request, CancellationToken cancellationToken);

    Task<ProjectDto> CompleteConnect(CompleteConnectRequestDto request, CancellationToken cancellationToken);

    Task<ProjectDto> SetLocations(ProjectLocationsRequestDto request, CancellationToken cancellationToken);

    Task<ProjectPerformanceDto> GetPerformance(ProjectPerformanceRequestDto request, CancellationToken cancellationToken);

    /// <summary>
    /// Disconnect answers with the updated ProjectDto, while Delete returns nothing.
    /// </summary>
    Task<ProjectDto> Disconnect(Guid id, CancellationToken cancellationToken);

    Task Delete(Guid id, CancellationToken cancellationToken);
}
