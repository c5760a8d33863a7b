/*
 * Whether the session allows notifications; NotAllowed is the default zero.
 */
namespace Bit.Fabric.Shared.Infrastructure.Dtos;

public enum UserSessionNotificationStatus
{
    NotAllowed,
    Allowed,
}
