#nullable enable
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;
using Bit.Fabric.Shared.Features.Identity;
using Bit.Fabric.Shared.Features.Identity.Dtos;
using Bit.Fabric.Shared.Features.Tenants.Dtos;
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;
using Microsoft.AspNetCore.Authorization;
using Bit.Fabric.Shared.Infrastructure.Exceptions;
using Bit.Fabric.Shared.Infrastructure.Dtos;
using Bit.Fabric.Shared.Infrastructure.Services;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Handles authentication and user-related operations in a Bit platform app.
/// </summary>
public partial class AuthManager : AuthenticationStateProvider, IAsyncDisposable
{
    /// <summary>
    /// Unsubscribes a previously added subscriber from Bit PubSub service.
    /// </summary>
    private Action? unsubscribe;

    /// <summary>
    /// Unsubscribes a previously added subscriber from Bit PubSub service.
    /// </summary>
    private Action? unsubscribeLocalStorageChanged;

    /// <summary>
    /// Manages sending and receiving events in the application.
    /// </summary>
    [AutoInject] private PubSubService pubSubService = default!;

    /// <summary>
    /// Provides functionality to interact with the storage provider.
    /// </summary>
    [AutoInject] private IStorageService storageService = default!;

    /// <summary>
    /// Provides functionality to manage user accounts.
    /// </summary>
    [AutoInject] private IUserController userController = default!;

    /// <summary>
    /// An HTTP server that is running locally in the same app which listens to a specific a range of available TCP ports.
    /// It provides HTTP communications between the local app and the browser-based identity provider.
    /// </summary>
    [AutoInject] private ILocalHttpServer localHttpServer = default!;

    /// <summary>
    /// Logger for authentication-related events.
    /// </summary>
    [AutoInject] private ILogger<AuthManager> authLogger = default!;

    /// <summary>
    /// Provides functionality to fetch the stored active token of the signed-in user.
    /// </summary>
    [AutoInject] private IAuthTokenProvider tokenProvider = default!;

    /// <summary>
    /// Handles exceptions that occur during the execution of the application.
    /// </summary>
    [AutoInject] private ClientExceptionHandlerBase exceptionHandler = default!;

    /// <summary>
    /// Provides localized strings.
    /// </summary>
    [AutoInject] private IStringLocalizer<AppStrings> localizer = default!;

    /// <summary>
    /// Service for identity management.
    /// </summary>
    [AutoInject] private IIdentityController identityController = default!;

    /// <summary>
    /// A service which evaluates authorization policy requirements and authorization handlers against a provided user.
    /// </summary>
    [AutoInject] private IAuthorizationService authorizationService = default!;

    /// <summary>
    /// Manages the elevated access mode when the current user's role is administrative.
    /// </summary>
    [AutoInject] private ElevatedAccessService elevatedAccessService = default!;

    /// <summary>
    /// Derives keys and enciphers records with a PIN.
    /// </summary>
    [AutoInject] private AccountPinCipher pinCipher = default!;

    /// <summary>
    /// Used to allow the app logic wait until a new valid access token is available after the previous one expires.
    /// </summary>
    private TaskCompletionSource<string?>? accessTokenTsc;

    /// <summary>
    /// Identity of the active user, kept so <see cref="GetStoredActiveAccount"/> can answer before the token is read.
    /// </summary>
    private DeviceUserSessionDto? activeAccountProfile;

    private const string ActiveAccountProfileKey = "active_account_profile";
    private const string ActiveAccountTenantKey = "active_account_tenant";

    /// <summary>
    /// Serializes every refresh, including custom requests that bypass the shared slot.
    /// </summary>
    private SemaphoreSlim semaphore = new(1, 1);
    /// <summary>
    /// The first authentication state read sets the baseline that NotifyActiveAccountChanged
    /// compares against.
    /// </summary>
    private bool isNotifiedUserKnown;
    private Guid? notifiedUserId;
    private Guid? notifiedTenantId;

    /// <summary>
    /// Initializes the <see cref="AuthManager"/> instance. This method is called immediately after
    /// the instance is created and before GetAuthenticationStateAsync is called.
    /// </summary>
    public void OnInit()
    {
        // This logic handles changes of the stored tokens, e.g. made by another instance of the app.
        unsubscribeLocalStorageChanged = pubSubService.Subscribe("LOCAL_STORAGE_CHANGED", async payload =>
        {
            // A payload that is not a string, null included, is treated as a token change.
            if (payload is string key && !IAuthTokenProvider.IsTokenStorageKey(key))
            {
                // Only changes of the token keys affect the authentication state.
                return;
            }

            // A change made elsewhere restarts the app if the user or workspace differs.
            await NotifyActiveAccountChanged(softRestartOnSwitch: true);
        });

        // This logic handles user logout or session revocation situations.
        unsubscribe = pubSubService.Subscribe("SESSION_REVOKED", async payload =>
        {
            // Only the session of the signed in user that is being revoked should be signed out.
            Guid? revokedSessionId = payload switch
            {
                Guid sessionId => sessionId,
                JsonElement { ValueKind: JsonValueKind.String } element when element.TryGetGuid(out var sessionId) => sessionId,
                _ => null
            };

            var authState = await GetAuthenticationStateAsync();

            if (authState.User.IsAuthenticated() && authState.User.GetSessionId() == revokedSessionId)
            {
                await SignOut(cancellationToken: default);
            }
        });
    }

    /// <summary>
    /// Signs in a user using the provided request data.
    /// </summary>
    /// <param name="request">The sign-in request data transfer object.</param>
    /// <returns><see langword="true"/> if sign-in requires two-factor authentication, otherwise <see langword="false"/>.</returns>
    public async Task<bool> SignIn(SignInRequestDto request, CancellationToken cancellationToken)
    {
        // Performs sign in and stores the given token as active
        var response = await identityController.SignIn(request, cancellationToken);

        // The tokens are stored later by CompleteSignIn once the second factor is accepted.
        if (response.RequiresTwoFactor) return true;

        await CompleteSignIn(response, request.RememberMe);

        return false;
    }

    /// <summary>
    /// Stores a token that was issued through a two-factor authentication challenge and
    /// makes the account active.
    /// </summary>
    /// <param name="response">Access and refresh tokens.</param>
    /// <param name="rememberMe">Whether the tokens are kept in the persistent store.</param>
    public async Task CompleteSignIn(TokenResponseDto response, bool rememberMe)
    {
        // Without an access token nothing changes.
        if (string.IsNullOrWhiteSpace(response.AccessToken)) return;

        var newUserId = GetUserId(response.AccessToken);

        // An account that was already added to the device is taken off the waiting accounts
        // and its previous session is ended.
        var existingUserSession = newUserId is { } existingUserId
            ? await TakeUserSession(existingUserId)
            : null;
        // The session replaced by the new sign-in is ended on the server. Failures are only
        // logged.
        if (existingUserSession is not null)
        {
            await RevokeQuietly(existingUserSession.RefreshToken);
        }

        var currentAuthState = await GetAuthenticationStateAsync();
        // Signing in again as the active user ends the old session first, without activating
        // another account. A failure is only logged so the sign-in can go on.
        if (currentAuthState.User.IsAuthenticated() && GetUserId(currentAuthState.User) == newUserId)
        {
            try { await SignOut(activateNextAccount: false, cancellationToken: default); }
            catch (Exception exc) { authLogger.LogWarning(exc, "Failed to sign out the previous session before signing in."); }
        }

        // This is read after the sign-out above. If that cleared the tokens, nothing is kept
        // below.
        var currentUserId = GetUserId(await storageService.GetItem("access_token"));

        // Any state that belongs to the previously active account must be kept under its identity,
        // otherwise it would bleed over to the account being signed in.
        if (currentUserId is { } activeUserId && activeUserId != newUserId)
        {
            await KeepActiveUserSession();
        }

        // This runs after KeepActiveUserSession, which reads pin_lock to seal the previous
        // account's tokens. Removing it first would keep that account unsealed, and keeping it
        // would give the new account the previous PIN.
        await storageService.RemoveItem("pin_lock");

        await StoreTokens(response, rememberMe);
    }

    /// <summary>
    /// Save refresh and access tokens in to the storage, then publishes a
    /// <see cref="AuthenticationState"/> for the components that watch to change the UI accordingly.
    /// </summary>
    /// <param name="response">Access and refresh tokens.</param>
    /// <param name="rememberMe">If not provided, the persistence of the account is kept.</param>
    public async Task StoreTokens(TokenResponseDto response, bool? rememberMe = default)
    {
        if (string.IsNullOrWhiteSpace(response.AccessToken)) return;

        // The persistence of the account is kept if it is not specified.
        rememberMe ??= await storageService.IsPersistent("refresh_token");

        await WriteActiveTokens(response.AccessToken, response.RefreshToken, rememberMe is true);
        // Sign-in and refresh notify the interface without a soft restart.
        await NotifyActiveAccountChanged(softRestartOnSwitch: false);
    }

    /// <summary>
    /// Signs out the current user from the server and application.
    /// If there is any network error (other than session expired etc) it will continue with removing tokens locally.
    /// </summary>
    public Task SignOut(CancellationToken cancellationToken)
    {
        return SignOut(activateNextAccount: true, cancellationToken);
    }

    private async Task SignOut(bool activateNextAccount, CancellationToken cancellationToken)
    {
        // The identity of the owner of the session is captured before the sign-out request is sent.
        // The local tokens are cleared only if the active session didn't change in the meantime because of
        // a manual account switching or an async token refresh.
        var sessionId = GetSessionId(await tokenProvider.GetAccessToken());
        try
        {
            await userController.SignOut(cancellationToken);
        }
        catch (Exception exc) when (exc is
            TransientException or
            UnauthorizedException or
            ResourceNotFoundException or
            ClientNotSupportedException)
        {
            // These failures are swallowed. The finally block still clears the local tokens. Any
            // other exception still clears them but is rethrown.
            return;
        }
        finally
        {
            // Tokens are cleared only while the captured session is still active. A switch or
            // refresh during the server call keeps the new session. This also runs when the server
            // call throws.
            if (GetSessionId(await tokenProvider.GetAccessToken()) == sessionId)
            {
                await ClearTokens(activateNextAccount);
            }
        }
    }

    /// <summary>
    /// Retrieves a new valid access token using refresh token stored in the storage. If a single request is being executed,
    /// other calls will await until the sent request is completed.
    /// </summary>
    public Task<string?> RefreshToken(string requestedBy,
                                      string? elevatedAccessToken = default,
                                      bool ignoreTransientException = false,
                                      JsonElement? webAuthnClientResponse = default,
                                      Guid? requestedTenantId = default)
    {
        // Elevated access token, WebAuthn auth response and tenant switch requests are passed directly to the RefreshToken endpoint.
        // They shouldn't wait for or interfere with the refresh token flow in the previous request.
        var isCustomRequest = elevatedAccessToken is not null || webAuthnClientResponse is not null || requestedTenantId is not null;
        // Ordinary callers share the refresh already in flight.
        if (!isCustomRequest && accessTokenTsc is not null)
            return accessTokenTsc.Task;

        // Continuations run asynchronously so awaiting callers never resume inline while the
        // semaphore is still held in the finally block.
        var currentTsc = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Custom requests are never shared, so ordinary callers never receive a tenant-switch or
        // elevated result.
        if (!isCustomRequest)
            accessTokenTsc = currentTsc;

        // Not awaited. Every exception is handled inside, and callers await the task source.
        _ = RefreshAccessToken(currentTsc);

        return currentTsc.Task;

        async Task RefreshAccessToken(TaskCompletionSource<string?> currentTsc)
        {
            try
            {
                await semaphore.WaitAsync();

                authLogger.LogInformation("Refreshing access token requested by {RequestedBy}", requestedBy);

                // The refresh token is read only after the semaphore is taken, so a queued refresh
                // sends the token rotated by the one before it.
                var refreshToken = await storageService.GetItem("refresh_token");
                try
                {
                    if (string.IsNullOrWhiteSpace(refreshToken))
                        throw new UnauthorizedException(localizer[nameof(AppStrings.YouNeedToSignIn)]);

                    // The local server origin is sent only for a WebAuthn response on Blazor
                    // Hybrid.
                    var refreshTokenResponse = await identityController
                        .WithQueryIf(AppPlatform.IsBlazorHybrid && webAuthnClientResponse.HasValue, "origin", localHttpServer.Origin)
                        .Refresh(new RefreshTokenRequestDto
                        {
                            RefreshToken = refreshToken,
                            ElevatedAccessToken = elevatedAccessToken,
                            WebAuthnClientResponse = webAuthnClientResponse,
                            RequestedTenantId = requestedTenantId
                        }, default);

                    // If the account of the sent refresh token is no longer the active one,
                    // its rotated tokens are kept for that account only.
                    var isCurrentAccountRefreshed = await StoreRefreshedTokens(refreshToken, refreshTokenResponse);
                    // The refreshed account is no longer active, so callers get null rather than
                    // another account's token.
                    if (isCurrentAccountRefreshed is false)
                    {
                        currentTsc.TrySetResult(null);
                        return;
                    }

                    currentTsc.TrySetResult(refreshTokenResponse.AccessToken);
                }
                catch (Exception exc)
                {
                    // Transient failures are reported unless the caller asked to ignore them for
                    // its own retry.
                    if (exc is not TransientException || !ignoreTransientException)
                    {
                        exceptionHandler.Handle(exc, exceptionDisplayKind: ExceptionDisplayKind.NonInterrupting, parameters: new Dictionary<string, object?>
                        {
                            { "AdditionalData", "Refreshing access token failed." },
                            { "RefreshTokenRequestedBy", requestedBy }
                        });
                    }

                    // Tokens are cleared only while the stored refresh token is still the one that
                    // was sent. If another account became active meanwhile, its tokens are left
                    // alone.
                    if (exc is UnauthorizedException && await storageService.GetItem("refresh_token") == refreshToken)
                    {
                        await ClearTokens();
                    }
                    else if (exc is UnauthorizedException)
                    {
                        // The session of a background account is no longer valid, so the account is forgotten from this device.
                        await ForgetUserSession(refreshToken);
                    }

                    currentTsc.TrySetResult(null);
                }
            }
            finally
            {
                // The shared slot is cleared only if it still holds this request. A custom request
                // never occupies it, and NotifyActiveAccountChanged may already have reset it for
                // a new account, so an unconditional reset would drop another refresh that callers
                // are waiting on.
                if (accessTokenTsc == currentTsc)
                {
                    accessTokenTsc = null;
                }
                // This does nothing if a result was already set. It guarantees that waiters always
                // complete.
                currentTsc.TrySetResult(null);
                semaphore.Release();
            }
        }
    }

    /// <summary>
    /// Gets the current authentication state.
    /// </summary>
    /// <returns>The user's claims and authentication status.</returns>
    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        try
        {
            var claims = IAuthTokenProvider.ParseAccessToken(await tokenProvider.GetAccessToken());
            // Set once. After that only NotifyActiveAccountChanged updates these fields.
            if (isNotifiedUserKnown is false)
            {
                isNotifiedUserKnown = true;
                notifiedUserId = GetUserId(claims);
                notifiedTenantId = claims.GetTenantId();
            }

            return new(claims);
        }
        catch (Exception exc)
        {
            // Any failure reading the token is shown and yields an anonymous user.
            exceptionHandler.Handle(exc, exceptionDisplayKind: ExceptionDisplayKind.Default);
            return new(IAuthTokenProvider.Anonymous());
        }
    }

    /// <summary>
    /// Checks if the current user is authorized for an admin level access. If not and the user has the role required to gain this level,
    /// asks the user to verify their identity to get a temporary elevated access token. This token is stored only in memory and will be
    /// used for elevated access requests until it expires.
    /// </summary>
    /// <returns>If the user is authorized for an admin level access or they have successfully verified their identity.</returns>
    public async Task<bool> TryEnterElevatedAccessMode(CancellationToken cancellationToken)
    {
        // Expiration is ignored so an expired token still shows the user's role.
        var idClaims = IAuthTokenProvider.ParseAccessToken(await tokenProvider.GetAccessToken(), ignoreExpiration: true);

        if (await authorizationService.IsAuthorized(idClaims, "ELEVATED_ACCESS")) return true;

        return await elevatedAccessService.Show(cancellationToken);
    }

    /// <summary>
    /// Switches the active tenant. The new tenant is required to actually exist in the active user's memberships,
    /// otherwise the request is rejected by the server.
    /// </summary>
    /// <param name="tenantId">Id of the tenant to switch to.</param>
    /// <returns>If the tenant was successfully switched.</returns>
    public async Task<bool> SwitchTenant(Guid tenantId, CancellationToken cancellationToken)
    {
        // A tenant switch is a custom refresh, so it waits for the semaphore but not for a shared
        // refresh.
        var accessToken = await RefreshToken(nameof(SwitchTenant), requestedTenantId: tenantId);

        // An empty result also covers a switch whose account stopped being active during the
        // request.
        return !string.IsNullOrWhiteSpace(accessToken);
    }

    /// <summary>
    /// Gets a new valid access token by refreshing and storing it if the current access token is already expired.
    /// </summary>
    /// <param name="requestedBy">The reason why this call is performed. Used for logging.</param>
    /// <param name="ignoreTransientException">Used when we are going to retry using a polly policy.</param>
    /// <returns>A valid access token or <see langword="null"/> if repreating the request didn't help to get a new valid access token.</returns>
    public async Task<string?> GetFreshAccessToken(string requestedBy, bool ignoreTransientException = false)
    {
        var token = await tokenProvider.GetAccessToken();

        // Without a stored token no refresh is attempted.
        if (string.IsNullOrWhiteSpace(token)) return null;

        var identity = IAuthTokenProvider.ParseAccessToken(token, ignoreExpiration: false);

        if (identity.IsAuthenticated()) return token;

        token = await RefreshToken(requestedBy, ignoreTransientException: ignoreTransientException);

        return token;
    }

    private async Task ClearTokens(bool activateNextAccount = true)
    {
        // Only accounts without a PIN are activated automatically. The first match follows the
        // name order of GetOtherUserSessions.
        var nextUserSession = activateNextAccount
            ? (await GetOtherUserSessions()).FirstOrDefault(userSession => userSession.HasPin is not true)
            : null;

        await storageService.RemoveItem("pin_lock");
        // The stored profile and workspace belong to the account being cleared.
        await RemoveStoredActiveAccount();

        if (nextUserSession is null)
        {
            await storageService.RemoveItem("refresh_token");
            await storageService.RemoveItem("access_token");
        }
        else
        {
            // The next account without a PIN becomes the active one, kept in the store it was in.
            var persistent = (await FindUserSession(nextUserSession.UserId)).persistent;

            await RemoveUserSession(nextUserSession.UserId);
            await WriteActiveTokens(nextUserSession.AccessToken!, nextUserSession.RefreshToken!, persistent);

            activeAccountProfile = nextUserSession;
        }

        // A soft restart happens only when another account took over. A plain sign-out just
        // notifies.
        await NotifyActiveAccountChanged(softRestartOnSwitch: nextUserSession is not null);
    }

    private async Task<bool> IsCurrentSession(string? accessToken)
    {
        var activeSessionId = GetSessionId(await tokenProvider.GetAccessToken());

        // A missing session id never matches, even against another missing one.
        return activeSessionId is not null && activeSessionId == GetSessionId(accessToken);
    }

    private static Guid? GetSessionId(string? accessToken)
    {
        var claims = IAuthTokenProvider.ParseAccessToken(accessToken);

        // A missing or non-Guid s-id claim yields null.
        return Guid.TryParse(claims.FindFirst("s-id")?.Value, out var sessionId) ? sessionId : null;
    }

    private async Task WriteActiveTokens(string accessToken, string refreshToken, bool persistent)
    {
        // The refresh token is written first, so once the new access token is visible, the refresh
        // token beside it already belongs to the same session.
        await storageService.SetItem("refresh_token", refreshToken, persistent);
        await storageService.SetItem("access_token", accessToken, persistent);
    }

    /// <summary>
    /// Releases all resources used by the current instance of the <see cref="AuthManager"/> class
    /// and unsubscribes from Bit PubSubService.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        semaphore.Dispose();
        unsubscribe?.Invoke();
        unsubscribeLocalStorageChanged?.Invoke();
    }

    /// <summary>
    /// Signs out the active account and forgets every account that is signed in on this device.
    /// </summary>
    public async Task SignOutAll(CancellationToken cancellationToken)
    {
        var otherUserSessions = await GetOtherUserSessions();

        foreach (var userSession in otherUserSessions)
        {
            await RemoveUserSession(userSession.UserId);
        }

        // Accounts are forgotten locally before the server is told. A failed revoke is only
        // logged.
        await Task.WhenAll(otherUserSessions.Select(userSession => RevokeQuietly(userSession.RefreshToken)));

        // The next account is not activated because all others were just removed.
        await SignOut(activateNextAccount: false, cancellationToken);
    }

    /// <summary>
    /// Gets the accounts that are signed in on this device, excluding the active one. Accounts kept in memory are
    /// gone after the app restarts. Their tokens are not checked against the server.
    /// </summary>
    public async Task<DeviceUserSessionDto[]> GetOtherUserSessions()
    {
        var activeAccessToken = await storageService.GetItem("access_token");
        var activeUserId = GetUserId(activeAccessToken);

        var userSessions = new List<DeviceUserSessionDto>();

        // The persistent store is read first. AddUserSession keeps each account in only one store,
        // so no account appears twice.
        foreach (var persistent in new[] { true, false })
        {
            userSessions.AddRange(await ReadUserSessions(persistent));
        }

        // Accounts are ordered by display name, ignoring case under the current culture.
        return userSessions
            .Where(userSession => userSession.UserId != activeUserId)
            .OrderBy(userSession => userSession.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Gets the identifier of every session that exists on this device, both the active account's and those of the other signed in accounts.
    /// </summary>
    public async Task<Guid[]> GetDeviceSessionIds()
    {
        var userSessions = await GetOtherUserSessions();

        IEnumerable<Guid?> sessionIds = userSessions.Select(userSession => userSession.SessionId);
        sessionIds = sessionIds.Append(GetSessionId(await tokenProvider.GetAccessToken()));

        // Null session ids are dropped.
        return sessionIds.OfType<Guid>().ToArray();
    }

    /// <summary>
    /// Makes the account with the given identifier the active one.
    /// </summary>
    /// <returns><see langword="true"/> if the account was switched, otherwise the PIN was not accepted.</returns>
    public async Task<bool> SwitchAccount(Guid userId, string? pin = null)
    {
        var activeAccessToken = await storageService.GetItem("access_token");
        // The account that is already active counts as switched without asking for its PIN.
        if (GetUserId(activeAccessToken) == userId) return true;

        var (userSession, persistent) = await FindUserSession(userId);

        // An account not found on this device also returns false.
        if (userSession is null) return false;

        var tokens = await OpenTokens(userSession, pin);
        if (tokens is null)
        {
            // An empty PIN is not counted, so opening the prompt without entering a PIN uses up no
            // attempts.
            if (userSession.HasPin && string.IsNullOrEmpty(pin) is false)
            {
                await CountFailedPinAttempt(userSession, persistent);
            }
            return false;
        }

        // The current account is kept before the target is removed, and while pin_lock still holds
        // the current account's PIN.
        await KeepActiveUserSession();
        await RemoveUserSession(userId);

        await WriteActiveTokens(tokens.AccessToken, tokens.RefreshToken, persistent);
        // The target's PIN lock becomes the active one. If it has none, pin_lock is removed.
        await WritePinLock(userSession.PinLock, persistent);

        activeAccountProfile = userSession;

        await NotifyActiveAccountChanged(softRestartOnSwitch: true);

        return true;
    }

    /// <summary>
    /// Gets whether this platform can protect PIN-locked accounts with a protected key.
    /// </summary>
    public ValueTask<bool> IsPinSupported() => pinCipher.IsSupported();

    /// <summary>
    /// Gets whether the active account is protected by a PIN.
    /// </summary>
    public async Task<bool> HasPin() => await ReadPinLock() is not null;

    /// <summary>
    /// Protects the signed in tokens of the active account with a PIN.
    /// </summary>
    public async Task SetPin(string pin)
    {
        var refreshToken = await storageService.GetItem("refresh_token");
        if (string.IsNullOrWhiteSpace(refreshToken))
            throw new UnauthorizedException(localizer[nameof(AppStrings.YouNeedToSignIn)]);

        // Only pin_lock is written here. The active tokens stay plain until KeepActiveUserSession
        // seals them.
        var pinLock = await pinCipher.CreateLock(pin);
        var persistent = await storageService.IsPersistent("refresh_token");

        await WritePinLock(pinLock, persistent);
    }

    /// <summary>
    /// Locks the active account. Its tokens are sealed on this device and decrypted again with the PIN when the account is switched to.
    /// </summary>
    public async Task Lock()
    {
        var pinLock = await ReadPinLock()
            ?? throw new InvalidOperationException("The active account has no PIN to lock it with.");

        // Sealing happens here, with the active PIN lock.
        await KeepActiveUserSession();

        // The server-side session is kept, so the sealed refresh token stays usable.
        await ClearTokens(activateNextAccount: false);
    }

    /// <summary>
    /// Stores the identity of the active account so the app can be drawn before the access token is read.
    /// </summary>
    public void SetActiveAccountProfile(UserDto user)
    {
        activeAccountProfile = new DeviceUserSessionDto
        {
            UserId = user.Id,
            UserName = user.UserName,
            Email = user.Email,
            PhoneNumber = user.PhoneNumber,
            FullName = user.FullName,
            HasProfileImage = user.HasProfileImage,
            Version = user.Version,
        };
    }

    /// <summary>
    /// Reads the identity and workspace of the active account without opening its token.
    /// </summary>
    public async Task<(UserDto? user, TenantDto? tenant)> GetStoredActiveAccount(ClaimsPrincipal authUser)
    {
        if (GetUserId(authUser) is not { } userId) return default;

        // The profile kept in memory is used if it belongs to the same account, otherwise the stored one is read.
        var user = activeAccountProfile?.UserId == userId
            ? new UserDto
            {
                Id = activeAccountProfile.UserId,
                UserName = activeAccountProfile.UserName,
                Email = activeAccountProfile.Email,
                PhoneNumber = activeAccountProfile.PhoneNumber,
                FullName = activeAccountProfile.FullName,
                HasProfileImage = activeAccountProfile.HasProfileImage,
                Version = activeAccountProfile.Version,
            }
            : await ReadStored(ActiveAccountProfileKey, IdentityJsonContext.Default.UserDto);

        // A stored profile that belongs to another account is ignored.
        if (user?.Id != userId) return default;

        // The active workspace belongs to the active account. A stale one must not pin a switched account to another organization.
        var tenant = await ReadStored(ActiveAccountTenantKey, AppJsonContext.Default.TenantDto);
        // The workspace is returned only if it matches the tenant claim of the token.
        return (user, tenant?.Id == authUser.GetTenantId() ? tenant : null);
    }

    /// <summary>
    /// Stores the identity and workspace of the active account so return visits can use them without waiting
    /// for the server to open the stored token.
    /// </summary>
    public async Task StoreActiveAccount(UserDto user, TenantDto? tenant)
    {
        // The in-memory profile is updated even when the user is not the active account.
        SetActiveAccountProfile(user);

        // Only the identity of the account that is currently active is stored.
        var activeUserId = GetUserId(await storageService.GetItem("access_token"));
        // Only the active account's identity is written to storage.
        if (activeUserId != user.Id) return;

        // Profile and workspace share the store of the refresh token.
        var persistent = await storageService.IsPersistent("refresh_token");

        await storageService.SetItem(ActiveAccountProfileKey,
            JsonSerializer.Serialize(user, IdentityJsonContext.Default.UserDto), persistent);

        if (tenant is null)
        {
            // With no workspace, the stale one is removed.
            await storageService.RemoveItem(ActiveAccountTenantKey);
        }
        else
        {
            await storageService.SetItem(ActiveAccountTenantKey,
                JsonSerializer.Serialize(tenant, AppJsonContext.Default.TenantDto), persistent);
        }
    }

    private async Task RemoveStoredActiveAccount()
    {
        await storageService.RemoveItem(ActiveAccountProfileKey);
        await storageService.RemoveItem(ActiveAccountTenantKey);
    }

    private async Task<T?> ReadStored<T>(string key, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo) where T : class
    {
        var value = await storageService.GetItem(key);
        // An empty value counts as nothing stored.
        if (string.IsNullOrWhiteSpace(value)) return default;

        try
        {
            return JsonSerializer.Deserialize(value, typeInfo);
        }
        catch (JsonException exc)
        {
            // Unreadable JSON is logged and treated as nothing stored.
            authLogger.LogWarning(exc, "The stored {Key} could not be read.", key);
            return default;
        }
    }

    private static Guid? GetUserId(string? accessToken) => GetUserId(IAuthTokenProvider.ParseAccessToken(accessToken));

    /// <summary>
    /// The standard name identifier claim is tried first, then the short nameid form. A non-Guid
    /// value yields null.
    /// </summary>
    private static Guid? GetUserId(ClaimsPrincipal user) =>
        Guid.TryParse(
            user.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? user.FindFirst("nameid")?.Value,
            out var userId) ? userId : null;

    private async Task NotifyActiveAccountChanged(bool softRestartOnSwitch)
    {
        // The previous values are captured before GetAuthenticationStateAsync, which seeds them on
        // its first call. On that first call the previous user is null and no switch is reported.
        var previousUserId = notifiedUserId;
        var previousTenantId = notifiedTenantId;

        var authState = await GetAuthenticationStateAsync();

        // An anonymous state leaves the last notified user in place. Signing out one account and
        // then into another therefore still counts as a switch.
        if (GetUserId(authState.User) is { } userId)
        {
            notifiedUserId = userId;

            var isActiveAccountSwitched = previousUserId is not null && previousUserId != userId;

            notifiedTenantId = authState.User.GetTenantId();

            // A workspace change counts only for the same user. A different user is already
            // covered by the account switch.
            var isActiveTenantSwitched = previousUserId == userId && previousTenantId != notifiedTenantId;
            var isActiveAccountChanged = isActiveAccountSwitched || isActiveTenantSwitched;

            if (softRestartOnSwitch && isActiveAccountChanged)
            {
                // Callers that come later must not receive the pending refresh result of the
                // previous account.
                accessTokenTsc = null;
                pubSubService.Publish("SOFT_RESTART", null, saveState: false);
            }
        }

        NotifyAuthenticationStateChanged(Task.FromResult(authState));
    }

    /// <summary>
    /// Keeps the active account among the accounts that wait on this device.
    /// </summary>
    private async Task KeepActiveUserSession()
    {
        var accessToken = await storageService.GetItem("access_token");
        var claims = IAuthTokenProvider.ParseAccessToken(accessToken);

        if (GetUserId(claims) is not { } userId) return;

        // The kept profile is used only for the same user. Otherwise name and email come from the
        // token claims.
        var userSession = activeAccountProfile?.UserId == userId ? activeAccountProfile : null;
        var userSessionDto = new DeviceUserSessionDto
        {
            UserId = userId,
            UserName = userSession is not null ? userSession.UserName : claims.Identity?.Name,
            Email = userSession is not null ? userSession.Email : claims.GetEmail(),
            PhoneNumber = userSession?.PhoneNumber,
            FullName = userSession?.FullName,
            HasProfileImage = userSession?.HasProfileImage ?? false,
            Version = userSession?.Version,
        };

        var refreshToken = await storageService.GetItem("refresh_token");
        // Without both tokens the account is not kept.
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken)) return;

        // pin_lock must still hold the active account's PIN at this point.
        var pinLock = await ReadPinLock();
        await SetUserSessionTokens(userSessionDto, accessToken, refreshToken, pinLock);

        // The account waits in the same kind of store as its tokens.
        var persistent = await storageService.IsPersistent("refresh_token");
        await AddUserSession(userSessionDto, persistent);
    }

    /// <returns>Whether the account of the sent refresh token is still the active account.</returns>
    private async Task<bool> StoreRefreshedTokens(string sentRefreshToken, TokenResponseDto refreshTokenResponse)
    {
        var activeRefreshToken = await storageService.GetItem("refresh_token");
        var isActiveSession = activeRefreshToken == sentRefreshToken;
        if (isActiveSession is false)
        {
            // The stored refresh token may have changed while this refresh was in flight,
            // while the session is still the active one.
            isActiveSession = await IsCurrentSession(refreshTokenResponse.AccessToken);
        }

        if (isActiveSession)
        {
            // Persistence is not passed, so the account keeps its current store.
            await StoreTokens(refreshTokenResponse);
            return true;
        }

        var userId = GetUserId(refreshTokenResponse.AccessToken);
        if (userId is null) return false;

        var (userSession, persistent) = await FindUserSession(userId.Value);
        // Rotated tokens are kept only for a waiting account that still has the same session.
        // Otherwise they are dropped.
        if (userSession?.SessionId is null || userSession.SessionId != GetSessionId(refreshTokenResponse.AccessToken))
        {
            return false;
        }

        // The existing PIN lock is reused, so a locked account stays sealed after its token
        // rotates.
        await SetUserSessionTokens(userSession, refreshTokenResponse.AccessToken, refreshTokenResponse.RefreshToken, userSession.PinLock);
        await AddUserSession(userSession, persistent);

        return false;
    }

    private async Task SetUserSessionTokens(DeviceUserSessionDto userSession, string accessToken, string refreshToken, DevicePinLockDto? pinLock)
    {
        userSession.SessionId = GetSessionId(accessToken);
        // A null expiry here means ReadUserSessions drops this account the next time the list is
        // read.
        userSession.RefreshTokenExpiresOn = GetExpiry(refreshToken);

        userSession.PinLock = pinLock;

        if (pinLock is null)
        {
            userSession.AccessToken = accessToken;
            userSession.RefreshToken = refreshToken;
            userSession.SealedTokens = null;
        }
        else
        {
            // A PIN-locked account keeps its plain text tokens out of the storage.
            var plainTokens = new TokenResponseDto { AccessToken = accessToken, RefreshToken = refreshToken };

            // A locked account keeps only the sealed tokens, never plain ones.
            userSession.AccessToken = userSession.RefreshToken = null;
            userSession.SealedTokens = await pinCipher.Seal(pinLock, JsonSerializer.SerializeToUtf8Bytes(plainTokens, IdentityJsonContext.Default.TokenResponseDto));
        }
    }

    private async Task<TokenResponseDto?> OpenTokens(DeviceUserSessionDto userSession, string? pin)
    {
        if (userSession.PinLock is null)
        {
            return new TokenResponseDto { AccessToken = userSession.AccessToken, RefreshToken = userSession.RefreshToken };
        }

        // Without a PIN or sealed data a locked account cannot be opened.
        if (string.IsNullOrEmpty(pin) || userSession.SealedTokens is null) return null;

        var plainJson = await pinCipher.Open(userSession.PinLock, pin, userSession.SealedTokens);
        // A null result from Open means the PIN was not accepted.
        return plainJson is null ? null : JsonSerializer.Deserialize(plainJson, IdentityJsonContext.Default.TokenResponseDto);
    }

    private async Task CountFailedPinAttempt(DeviceUserSessionDto userSession, bool persistent)
    {
        // The count lives only on the waiting entry. A successful switch removes that entry, and
        // KeepActiveUserSession later writes a fresh one with a zero count, so the count starts
        // over.
        userSession.FailedPinAttempts++;

        // The tenth consecutive wrong PIN removes the account instead of saving a count of 10.
        if (userSession.FailedPinAttempts >= 10)
        {
            // After too many wrong PINs the account is forgotten from this device.
            await RemoveUserSession(userSession.UserId);
            return;
        }

        await AddUserSession(userSession, persistent);
    }

    private async Task<DevicePinLockDto?> ReadPinLock()
    {
        var value = await storageService.GetItem("pin_lock");
        // With no stored value the active account has no PIN.
        if (string.IsNullOrWhiteSpace(value)) return null;

        try
        {
            return JsonSerializer.Deserialize(value, IdentityJsonContext.Default.DevicePinLockDto);
        }
        catch (JsonException exc)
        {
            // A lock that cannot be read counts as no PIN.
            authLogger.LogWarning(exc, "Failed to read the PIN of the active account.");
            return null;
        }
    }

    private async Task WritePinLock(DevicePinLockDto? pinLock, bool persistent)
    {
        if (pinLock is null)
        {
            await storageService.RemoveItem("pin_lock");
            return;
        }

        await storageService.SetItem("pin_lock", JsonSerializer.Serialize(pinLock, IdentityJsonContext.Default.DevicePinLockDto), persistent);
    }

    /// <summary>
    /// Drops the session that owns the given refresh token from the accounts that wait on this device.
    /// </summary>
    private async Task ForgetUserSession(string? refreshToken)
    {
        // The session id is read from the claims of the refresh token. Without one, nothing is
        // removed.
        if (GetSessionId(refreshToken) is not { } sessionId) return;

        // Only waiting accounts are searched. The active account is excluded.
        var userSession = (await GetOtherUserSessions()).FirstOrDefault(userSession => userSession.SessionId == sessionId);
        if (userSession is not null)
        {
            await RemoveUserSession(userSession.UserId);
        }
    }

    private async Task<DeviceUserSessionDto?> TakeUserSession(Guid userId)
    {
        // The entry is read before it is removed, so it can be returned.
        var (userSession, _) = await FindUserSession(userId);

        await RemoveUserSession(userId);

        return userSession;
    }

    private async Task<(DeviceUserSessionDto? userSession, bool persistent)> FindUserSession(Guid userId)
    {
        foreach (var persistent in new[] { true, false })
        {
            var userSession = (await ReadUserSessions(persistent)).FirstOrDefault(userSession => userSession.UserId == userId);
            if (userSession is not null)
            {
                return (userSession, persistent);
            }
        }

        // Not found reports the non-persistent store.
        return (null, false);
    }

    private async Task AddUserSession(DeviceUserSessionDto userSession, bool persistent)
    {
        // An account is first removed from both stores, so it lives in one store only and moves
        // when its persistence changes.
        await RemoveUserSession(userSession.UserId);

        var userSessions = await ReadUserSessions(persistent);
        var updatedUserSessions = new List<DeviceUserSessionDto>(userSessions.Count + 1);

        updatedUserSessions.AddRange(userSessions);
        updatedUserSessions.Add(userSession);

        await WriteUserSessions(persistent, updatedUserSessions);
    }

    private async Task RemoveUserSession(Guid userId)
    {
        foreach (var persistent in new[] { true, false })
        {
            var userSessions = await ReadUserSessions(persistent);

            // The store is written back only when something was removed.
            if (userSessions.RemoveAll(userSession => userSession.UserId == userId) > 0)
            {
                await WriteUserSessions(persistent, userSessions);
            }
        }
    }

    private async Task<List<DeviceUserSessionDto>> ReadUserSessions(bool persistent)
    {
        var key = persistent ? "user_sessions" : "temp_user_sessions";

        var value = await storageService.GetItem(key);
        if (string.IsNullOrWhiteSpace(value)) return [];

        List<DeviceUserSessionDto> userSessions;
        try
        {
            // A stored JSON null gives an empty list.
            userSessions = JsonSerializer.Deserialize(value, IdentityJsonContext.Default.ListDeviceUserSessionDto) ?? [];
        }
        catch (JsonException exc)
        {
            authLogger.LogWarning(exc, "Failed to read the user sessions stored on this device.");
            // An unreadable list is read as empty and stays stored until the next write.
            userSessions = [];
        }

        var now = TimeProvider.System.GetUtcNow();
        // Entries whose refresh token has no readable expiry, or whose expiry is at or before now,
        // are pruned and the list is written back. An expiry equal to the current instant counts
        // as expired.
        if (userSessions.RemoveAll(userSession => userSession.RefreshTokenExpiresOn is not { } expiry || expiry <= now) > 0)
        {
            await WriteUserSessions(persistent, userSessions);
        }

        return userSessions;
    }

    private async Task WriteUserSessions(bool persistent, List<DeviceUserSessionDto> userSessions)
    {
        var key = persistent ? "user_sessions" : "temp_user_sessions";

        // An empty list removes the key instead of storing an empty array.
        if (userSessions.Count is 0)
        {
            await storageService.RemoveItem(key);
            return;
        }

        await storageService.SetItem(key, JsonSerializer.Serialize(userSessions, IdentityJsonContext.Default.ListDeviceUserSessionDto), persistent);
    }

    private static DateTimeOffset? GetExpiry(string? token)
    {
        var claims = IAuthTokenProvider.ParseAccessToken(token);

        // The exp claim is whole seconds since the Unix epoch, so 3600 means one hour after it. A
        // missing or non-numeric value gives null.
        return long.TryParse(claims.FindFirst("exp")?.Value, out var seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
    }

    private async Task RevokeQuietly(string? refreshToken)
    {
        // Nothing is sent when there is no refresh token.
        if (string.IsNullOrWhiteSpace(refreshToken)) return;

        try
        {
            // Revocation is not tied to the caller's cancellation. Failures are logged only.
            await identityController.RevokeRefreshToken(new RefreshTokenRequestDto { RefreshToken = refreshToken }, CancellationToken.None);
        }
        catch (Exception exc)
        {
            authLogger.LogWarning(exc, "Failed to end the session of an account that left the device.");
        }
    }
}
