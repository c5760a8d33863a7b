using Bit.Fabric.Shared;
namespace Bit.Fabric.Shared.Features.Identity;

public interface IUserController : IAppController
{
}
