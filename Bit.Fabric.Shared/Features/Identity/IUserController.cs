/*
 * Actions on the signed-in user: signing out, turning notifications on or off, and listing the
 * user's tenants.
 */
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Identity.Dtos;
using Bit.Fabric.Shared.Features.Tenants.Dtos;

namespace Bit.Fabric.Shared.Features.Identity;

/// <summary>
/// The signed-in user. Called at api/v1/User/{Action}.
/// </summary>
public interface IUserController : IAppController
{
    Task SignOut(CancellationToken cancellationToken);

    Task SetNotificationEnabled(bool enabled, CancellationToken cancellationToken);

    /// <summary>
    /// Only this action is marked as a GET.
    /// </summary>
    [HttpGet]
    Task<TenantDto[]> GetTenants(CancellationToken cancellationToken);
}
