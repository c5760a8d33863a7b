namespace Bit.Fabric.Shared.Features.Identity.Dtos;

/// <summary>
/// Asks for new tokens for a session.
/// </summary>
public class RefreshTokenRequestDto
{
    public string? RefreshToken { get; set; }

    public string? ElevatedAccessToken { get; set; }

    public Guid? RequestedTenantId { get; set; }

    public System.Text.Json.JsonElement? WebAuthnClientResponse { get; set; }
}
