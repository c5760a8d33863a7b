using Bit.Fabric.Shared.Features.Tenants;

namespace Bit.Fabric.Shared.Features.Tenants.Dtos;

/// <summary>
/// A team (tenant) and its projects' home.
/// </summary>
public class TenantDto
{
    public Guid Id { get; set; }

    public string? Name { get; set; }

    public string? Title { get; set; }

    public TenantMembershipStatus CurrentUserMembershipStatus { get; set; }
}
