namespace Bit.Fabric.Shared.Features.Identity.Dtos;

/// <summary>
/// The answer to a sign-in: the tokens, or that a second factor is needed first.
/// </summary>
public class SignInResponseDto : TokenResponseDto
{
    public bool RequiresTwoFactor { get; set; }
}
