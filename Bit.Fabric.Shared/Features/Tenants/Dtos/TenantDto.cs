namespace Bit.Fabric.Shared.Features.Tenants.Dtos;

public class TenantDto
{
}
