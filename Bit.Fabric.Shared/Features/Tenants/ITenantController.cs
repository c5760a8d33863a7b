using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Tenants.Dtos;

namespace Bit.Fabric.Shared.Features.Tenants;

/// <summary>
/// The teams (tenants). Called at api/v1/Tenant/{Action}.
/// </summary>
public interface ITenantController : IAppController
{
    Task<TenantDto> Create(TenantDto tenant, CancellationToken cancellationToken);
}
