using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Shared.Features.Monitoring;

/// <summary>
/// The public status pages, read by anyone. Called at api/v1/PublicStatus/{Action}.
/// </summary>
public interface IPublicStatusController : IAppController
{
    [HttpGet]
    Task<PublicStatusDto> Get(string slug, string? language, CancellationToken cancellationToken);
}
