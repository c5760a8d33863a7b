using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Tenants;
using Bit.Fabric.Shared.Features.Tenants.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// The teams: the user who creates one is its first member.
/// </summary>
[Authorize]
public class TenantController : AppControllerBase, ITenantController
{
    [HttpPost]
    public Task<TenantDto> Create(TenantDto tenant, CancellationToken cancellationToken)
    {
        var name = tenant.Name?.Trim();
        if (string.IsNullOrEmpty(name))
            throw new KnownException("Give the team a name.");

        lock (Store)
        {
            if (Store.Memberships.Any(m => string.Equals(m.Tenant.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ConflictException($"The team name \"{name}\" is taken.");

            var created = new TenantDto { Id = Guid.NewGuid(), Name = name, Title = string.IsNullOrWhiteSpace(tenant.Title) ? name : tenant.Title.Trim(), CurrentUserMembershipStatus = TenantMembershipStatus.Active };
            Store.Memberships.Add((created, UserId));
            return Task.FromResult(created);
        }
    }
}
