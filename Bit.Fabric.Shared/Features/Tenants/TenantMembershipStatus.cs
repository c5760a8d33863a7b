/*
 * Whether a tenant membership is active or a pending invitation.
 */
namespace Bit.Fabric.Shared.Features.Tenants;

public enum TenantMembershipStatus
{
    Active,
    PendingInvitation,
}
