using Bit.Fabric.Shared;
namespace Bit.Fabric.Shared.Features.PushNotification;

public interface IPushNotificationController : IAppController
{
}
