/*
 * Kinds of attachment, whose member names appear in attachment URLs.
 */
namespace Bit.Fabric.Shared.Features.Attachments;

public enum AttachmentKind
{
    Icon,
    MonitoringStatus,
    UserProfileImage,
}
