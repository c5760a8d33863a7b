using Bit.Fabric.Shared;
namespace Bit.Fabric.Shared.Features.Licensing;

public interface ILicenseController : IAppController
{
}
