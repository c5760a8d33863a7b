namespace Bit.Fabric.Shared.Features.Identity.Dtos;

/// <summary>
/// The tokens of a session.
/// </summary>
public class TokenResponseDto
{
    public string? AccessToken { get; set; }

    public string? RefreshToken { get; set; }
}
