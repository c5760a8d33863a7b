using Bit.Fabric.Shared.Features.Attachments;

namespace Bit.Fabric.Shared.Features.Identity.Dtos;

/// <summary>
/// An account kept on this device, so the user may switch to it.
/// </summary>
public class DeviceUserSessionDto
{
    public Guid UserId { get; set; }

    public Guid? SessionId { get; set; }

    public string? UserName { get; set; }

    public string? Email { get; set; }

    public string? PhoneNumber { get; set; }

    public string? FullName { get; set; }

    public string? DisplayName { get; set; }

    public bool HasProfileImage { get; set; }

    public long? Version { get; set; }

    /// <summary>
    /// The address of the user's picture on the server, or null when there is none.
    /// </summary>
    public string? GetProfileImageUrl(Uri? serverAddress) => HasProfileImage && serverAddress is not null
        ? new Uri(serverAddress, $"api/v1/Attachment/GetAttachment/{UserId}/{AttachmentKind.UserProfileImage}?v={Version}").ToString()
        : null;

    public string? AccessToken { get; set; }

    public string? RefreshToken { get; set; }

    public DateTimeOffset? RefreshTokenExpiresOn { get; set; }

    public bool HasPin { get; set; }

    public DevicePinLockDto? PinLock { get; set; }

    public string? SealedTokens { get; set; }

    public int FailedPinAttempts { get; set; }
}
