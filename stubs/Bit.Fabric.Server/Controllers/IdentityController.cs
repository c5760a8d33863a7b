/*
 * Signs in the store's one user, renews and revokes session tokens, and signs out, touching
 * sessions only under a lock on the store. A refresh that names a tenant first checks membership,
 * then moves the session to that tenant so the new access token carries it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Identity;
using Bit.Fabric.Shared.Features.Identity.Dtos;
using Bit.Fabric.Shared.Features.Tenants.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// Sign-in of the one configured test user; the tokens of its sessions.
/// </summary>
[AllowAnonymous]
public class IdentityController(AppTokens tokens) : AppControllerBase, IIdentityController
{
    [HttpPost]
    public Task<SignInResponseDto> SignIn(SignInRequestDto request, CancellationToken cancellationToken)
    {
        var user = Store.User;
        var name = request.UserName ?? request.Email;
        if (string.Equals(name, user.UserName, StringComparison.OrdinalIgnoreCase) is false && string.Equals(name, user.Email, StringComparison.OrdinalIgnoreCase) is false
            || request.Password != user.Password)
            throw new KnownException("The user name or the password is wrong.");

        lock (Store)
        {
            var issued = tokens.StartSession(user, Store.TenantsOf(user.Id).FirstOrDefault()?.Id);
            return Task.FromResult(new SignInResponseDto { AccessToken = issued.AccessToken, RefreshToken = issued.RefreshToken });
        }
    }

    [HttpPost]
    public Task<TokenResponseDto> Refresh(RefreshTokenRequestDto request, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            var session = Store.Sessions.FirstOrDefault(s => s.IsRevoked is false && s.RefreshToken == request.RefreshToken && s.RefreshTokenExpiresOn > DateTimeOffset.UtcNow)
                ?? throw new UnauthorizedException("The session has ended; sign in again.");
            if (request.RequestedTenantId is { } tenantId)
            {
                if (Store.TenantsOf(session.UserId).Any(t => t.Id == tenantId) is false)
                    throw new RefusedException("You are not a member of that team.");
                session.TenantId = tenantId;
            }
            return Task.FromResult(tokens.Renew(session));
        }
    }

    [HttpPost]
    public Task RevokeRefreshToken(RefreshTokenRequestDto request, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            foreach (var session in Store.Sessions.Where(s => s.RefreshToken == request.RefreshToken))
                session.IsRevoked = true;
        }
        return Task.CompletedTask;
    }
}

/// <summary>
/// The signed-in user: sign-out, notifications, teams.
/// </summary>
[Authorize]
public class UserController : AppControllerBase, IUserController
{
    [HttpPost]
    public Task SignOut(CancellationToken cancellationToken)
    {
        lock (Store)
        {
            foreach (var session in Store.Sessions.Where(s => s.Id == User.GetSessionId()))
                session.IsRevoked = true;
        }
        return Task.CompletedTask;
    }

    [HttpPost]
    public Task SetNotificationEnabled(bool enabled, CancellationToken cancellationToken)
    {
        lock (Store) Store.NotificationsEnabled[UserId] = enabled;
        return Task.CompletedTask;
    }

    [HttpGet]
    public Task<TenantDto[]> GetTenants(CancellationToken cancellationToken) => Task.FromResult(Store.TenantsOf(UserId));
}
