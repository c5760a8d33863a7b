using Bit.Fabric.Shared.Features.Attachments;

namespace Bit.Fabric.Shared.Features.Identity.Dtos;

/// <summary>
/// A user.
/// </summary>
public class UserDto
{
    public Guid Id { get; set; }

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
        ? new Uri(serverAddress, $"api/v1/Attachment/GetAttachment/{Id}/{AttachmentKind.UserProfileImage}?v={Version}").ToString()
        : null;
}
