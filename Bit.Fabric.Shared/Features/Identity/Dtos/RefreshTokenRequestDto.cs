namespace Bit.Fabric.Shared.Features.Identity.Dtos;

public class RefreshTokenRequestDto
{
}
