using Bit.Fabric.Shared;
namespace Bit.Fabric.Shared.Features.Monitoring;

public interface IProjectSlaController : IAppController
{
}
