using Bit.Fabric.Shared;
namespace Bit.Fabric.Shared.Features.Tenants;

public interface ITenantController : IAppController
{
}
