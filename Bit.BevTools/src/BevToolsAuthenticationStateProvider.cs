using System.Reflection;
using System.Security.Claims;

namespace Bit.BevTools;

/// <summary>
/// An authentication snapshot for the Authentication panel: who is signed in, through which
/// scheme, and which roles/claims.
/// </summary>
public sealed class BevToolsAuthenticationSnapshot
{
    public bool IsAuthenticated { get; init; }

    public string? AuthenticationType { get; init; }

    public string? Name { get; init; }

    /// <summary>The values of the principal's role claims.</summary>
    public IReadOnlyList<string> Roles { get; init; } = [];

    public IReadOnlyList<BevToolsClaimView> Claims { get; init; } = [];

    public int Identities { get; init; }

    /// <summary>Set when the provider is present but its state could not be resolved.</summary>
    public string? Error { get; init; }
}

/// <summary>
/// Built-in <see cref="IBevToolsStateProvider"/> for the app's <c>AuthenticationState</c>.
/// <para>
/// <c>AuthenticationStateProvider</c> lives in the <c>Microsoft.AspNetCore.Components.Authorization</c>
/// package, which this package does not reference. The type is therefore resolved by name at
/// runtime, and no provider is created when the app has not registered one.
/// </para>
/// </summary>
internal sealed class BevToolsAuthenticationStateProvider : IBevToolsStateProvider, IDisposable
{
    // The authentication assembly version-matches the app's host — never a pin here.
    private const string ProviderTypeName =
        "Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider, " +
        "Microsoft.AspNetCore.Components.Authorization";

    private const int MaxClaims = 100;

    /// <summary>
    /// Resolved once per process. When the Authorization assembly cannot be loaded, this is null
    /// and TryCreate always returns null.
    /// </summary>
    private static readonly Type? ProviderType = LoadProviderType();
    private static readonly MethodInfo? GetStateMethod = ProviderType?.GetMethod("GetAuthenticationStateAsync", Type.EmptyTypes);
    private static readonly EventInfo? ChangedEvent = ProviderType?.GetEvent("AuthenticationStateChanged");

    private readonly object _provider;
    private readonly Delegate? _handler;
    private BevToolsAuthenticationSnapshot? _current;
    /// <summary>
    /// 0 while live, 1 once disposed. It is set with Interlocked and read with Volatile, so a load
    /// finishing after Dispose publishes nothing.
    /// </summary>
    private int _disposed;

    private BevToolsAuthenticationStateProvider(object provider)
    {
        _provider = provider;
        Description = BevToolsTypeNames.Short(provider.GetType());

        // The event's delegate type is known only at runtime, so OnStateChanged is bound by
        // reflection and its signature must stay compatible with it. If binding fails, the
        // provider keeps working but gets no live updates.
        var handlerType = ChangedEvent?.EventHandlerType;
        if (handlerType is not null)
        {
            try
            {
                _handler = Delegate.CreateDelegate(
                    handlerType,
                    this,
                    typeof(BevToolsAuthenticationStateProvider).GetMethod(nameof(OnStateChanged), BindingFlags.Instance | BindingFlags.NonPublic)!);
                ChangedEvent!.AddEventHandler(provider, _handler);
            }
            catch
            {
                _handler = null;
            }
        }

        // Not awaited, so the constructor returns at once and GetSnapshot yields null until this
        // first load completes.
        _ = LoadAsync(Invoke(), "Initial state");
    }

    public string Name => "Authentication";

    public string Description { get; }

    public event Action<BevToolsStateChangeInfo>? Changed;

    public object? GetSnapshot() => _current;

    /// <summary>Finds the provider in the app's container; null when Authorization is absent.</summary>
    public static BevToolsAuthenticationStateProvider? TryCreate(IServiceProvider services)
    {
        // Without the type or its parameterless GetAuthenticationStateAsync there is nothing to
        // read.
        if (ProviderType is null || GetStateMethod is null)
        {
            return null;
        }

        try
        {
            var instance = services.GetService(ProviderType);
            return instance is null ? null : new BevToolsAuthenticationStateProvider(instance);
        }
        catch
        {
            // A registration-level failure must not stop BevTools from starting.
            return null;
        }
    }

    private static Type? LoadProviderType()
    {
        try
        {
            return Type.GetType(ProviderTypeName, throwOnError: false);
        }
        catch
        {
            return null;
        }
    }

    // Task<AuthenticationState> is read as a plain Task; its Result is read by reflection.
    private Task? Invoke()
    {
        try
        {
            // Reading the state from an ordinary ambient pool thread gives no session
            // identity; marking the scope keeps this provider's own GetAuthenticationStateAsync
            // call off the request(s) it is inspecting.
            using (BevToolsSessionResolver.BeginBevToolsWork())
            {
                // A null or non-Task return becomes null, which LoadAsync ignores.
                return GetStateMethod!.Invoke(_provider, null) as Task;
            }
        }
        catch (Exception exception)
        {
            // Reflection wraps a synchronous throw in TargetInvocationException; unwrapping it
            // lets Error show the provider's own exception.
            return Task.FromException(exception is TargetInvocationException { InnerException: { } inner } ? inner : exception);
        }
    }

    private void OnStateChanged(Task task) => _ = LoadAsync(task, "AuthenticationStateChanged");

    private async Task LoadAsync(Task? task, string action)
    {
        BevToolsAuthenticationSnapshot snapshot;
        try
        {
            // A null task keeps the previous snapshot and raises no Changed.
            if (task is null)
            {
                return;
            }

            await task.ConfigureAwait(false);
            // Result and User are read by name because their types are not referenced here. A
            // missing property gives a null user, which becomes an empty, unauthenticated
            // snapshot.
            var result = task.GetType().GetProperty("Result")?.GetValue(task);
            var user = result?.GetType().GetProperty("User")?.GetValue(result) as ClaimsPrincipal;
            snapshot = Describe(user);
        }
        catch (Exception exception)
        {
            snapshot = new BevToolsAuthenticationSnapshot
            {
                Error = exception.GetType().Name + ": " + BevToolsRedactor.RedactText(exception.Message),
            };
        }

        // Dispose may have run during the await; returning here ensures no Changed is raised after
        // disposal.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Loads can overlap, for example the initial load and a change notification. The last one
        // to finish wins, which is not necessarily the newest state.
        _current = snapshot;
        var detail = snapshot.Error ?? (snapshot.IsAuthenticated
            ? "authenticated (" + snapshot.AuthenticationType + ", " + snapshot.Claims.Count + " claims)"
            : "anonymous");
        Changed?.Invoke(new BevToolsStateChangeInfo(action, detail));
    }

    internal static BevToolsAuthenticationSnapshot Describe(ClaimsPrincipal? user)
    {
        if (user is null)
        {
            return new BevToolsAuthenticationSnapshot();
        }

        var identity = user.Identity;
        // Each identity may name its own role claim type. A claim matching any of them counts as a
        // role.
        var roleTypes = user.Identities.Select(i => i.RoleClaimType).Distinct().ToArray();
        // Both lists stop at MaxClaims. A principal with 150 claims shows its first 100 claims,
        // while Roles keeps up to 100 distinct values. Claims from the default issuer carry a null
        // Issuer.
        return new BevToolsAuthenticationSnapshot
        {
            IsAuthenticated = identity?.IsAuthenticated ?? false,
            AuthenticationType = identity?.AuthenticationType,
            Name = identity?.Name,
            Identities = user.Identities.Count(),
            Roles = user.Claims
                .Where(c => roleTypes.Contains(c.Type))
                .Select(c => c.Value)
                .Distinct()
                .Take(MaxClaims)
                .ToArray(),
            Claims = user.Claims
                .Take(MaxClaims)
                .Select(c => new BevToolsClaimView(
                    ShortClaimType(c.Type),
                    c.Value,
                    c.Issuer == ClaimsIdentity.DefaultIssuer ? null : c.Issuer))
                .ToArray(),
        };
    }

    /// <summary>The well-known claim types are URIs; show their trailing segment.</summary>
    internal static string ShortClaimType(string type)
    {
        // Types that are not http(s) URIs are returned unchanged.
        if (!type.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !type.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return type;
        }

        // For example, a URI type ending in "/claims/role" becomes "role". A type ending in '/' is
        // returned whole, so the result is never empty.
        var slash = type.LastIndexOf('/');
        return slash >= 0 && slash < type.Length - 1 ? type[(slash + 1)..] : type;
    }

    public void Dispose()
    {
        // Only the first call, even among concurrent ones, unsubscribes; later calls return here.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        if (_handler is not null)
        {
            try { ChangedEvent!.RemoveEventHandler(_provider, _handler); } catch { /* best effort */ }
        }

        // Drops all subscribers. Together with the _disposed check, nothing can raise Changed
        // after this point.
        Changed = null;
    }
}
