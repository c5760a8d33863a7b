/*
 * Sign-in and token endpoints: SignIn answers with tokens or says that a second factor is needed,
 * Refresh returns new tokens for a refresh token, and RevokeRefreshToken takes the same request
 * shape as Refresh.
 */
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Identity.Dtos;
using Bit.Fabric.Shared.Features.Tenants.Dtos;

namespace Bit.Fabric.Shared.Features.Identity;

/// <summary>
/// Sign-in and the tokens of sessions. Called at api/v1/Identity/{Action}.
/// </summary>
public interface IIdentityController : IAppController
{
    Task<SignInResponseDto> SignIn(SignInRequestDto request, CancellationToken cancellationToken);

    Task<TokenResponseDto> Refresh(RefreshTokenRequestDto request, CancellationToken cancellationToken);

    Task RevokeRefreshToken(RefreshTokenRequestDto request, CancellationToken cancellationToken);
}
