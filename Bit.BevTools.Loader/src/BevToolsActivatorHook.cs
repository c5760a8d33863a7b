using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.BevTools;

/// <summary>
/// An <see cref="IComponentActivator"/> that BevTools can switch on after the
/// services are already registered, by setting <see cref="Interceptor"/>.
/// Until then components are created through the activator registered before
/// this one, or from their constructors when there is none. The first
/// component a scope creates also notes that scope for the early log buffer.
/// </summary>
internal sealed class BevToolsActivatorHook : IComponentActivator, IDisposable
{
    // Factories over the components' constructors, cached per type.
    private static readonly ConcurrentDictionary<Type, ObjectFactory> Factories = new();

    /// <summary>
    /// This circuit's early log buffer (see <see cref="BevToolsAutoStartLogProvider"/>
    /// and <see cref="BevToolsLoaderContext.StartAutoStartLogs"/>), noted when
    /// the scope creates its first component and left when the scope is
    /// disposed. Null when no logs are buffered for it
    /// (<see cref="BevToolsLoaderOptions.AutoStart"/>).
    /// </summary>
    public BevToolsAutoStartLogBuffer? AutoStartLogs { get; private set; }

    /// <summary>
    /// Why <see cref="AutoStartLogs"/> has nothing, or null while buffering.
    /// </summary>
    public string? AutoStartLogsGap { get; private set; }

    /// <summary>
    /// The scope's provider, used both to note the scope and to build components without an inner
    /// activator.
    /// </summary>
    private IServiceProvider _services;
    private readonly IComponentActivator? _inner;

    private IComponentActivator? _interceptor;
    private IComponentActivator? _untracked;

    private BevToolsAutoStartLogs? _autoStartLogs;
    private int _left;

    public BevToolsActivatorHook(IServiceProvider services, IComponentActivator? inner, BevToolsAutoStartLogs? autoStartLogs = null)
    {
        _services = services;
        _inner = inner;
        _autoStartLogs = autoStartLogs;
    }

    public IComponentActivator? Interceptor
    {
        // Volatile so a circuit's renderer sees an interceptor set from another thread without a
        // lock.
        get => Volatile.Read(ref _interceptor);
        set => Volatile.Write(ref _interceptor, value);
    }

    /// <summary>
    /// An activator that creates components the way this hook does without an
    /// <see cref="Interceptor"/>.
    /// </summary>
    public IComponentActivator Untracked
    {
        // Lazily built and then reused; always bypasses the Interceptor, even after one is set.
        get => _untracked ??= new UntrackedActivator(this);
    }

    public IComponent CreateInstance([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] Type componentType)
    {
        // Every scope notes itself once, with the first component it creates.
        if (_autoStartLogs is { } autoStartLogs)
        {
            // Cleared before the attempt, so a failure is not retried on the next component.
            _autoStartLogs = null;

            try
            {
                // Best effort: a scope that fails to be noted must not take
                // the component being created with it.
                AutoStartLogs = autoStartLogs.NoteScope(_services, out var gap);
                AutoStartLogsGap = gap;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                AutoStartLogsGap = $"noting this circuit failed ({ex.GetType().Name}: {ex.Message})";
            }
        }

        var interceptor = Interceptor;
        return interceptor is null
            ? CreateUntracked(componentType)
            : interceptor.CreateInstance(componentType);
    }

    /// <summary>
    /// Called when this circuit's scope ends: gives up this circuit's claim on
    /// the early log buffer.
    /// </summary>
    public void Dispose()
    {
        // Exchange makes Leave run at most once even if Dispose is called twice.
        if (Interlocked.Exchange(ref _left, 1) == 0)
            AutoStartLogs?.Leave();
    }

    private IComponent CreateUntracked([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] Type componentType)
    {
        // Without an activator registered before this one, the component is
        // built from its constructors.
        return _inner is not null
            ? _inner.CreateInstance(componentType)
            : CreateDefault(_services, componentType);
    }

    internal static IComponent CreateDefault(IServiceProvider services, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] Type componentType)
    {
        if (!typeof(IComponent).IsAssignableFrom(componentType))
            throw new ArgumentException($"The type {componentType.FullName} does not implement {nameof(IComponent)}.", nameof(componentType));

        // Two threads may both build a factory for a new type; TryAdd keeps the first and the
        // other is just used once.
        if (!Factories.TryGetValue(componentType, out var factory))
        {
            factory = ActivatorUtilities.CreateFactory(componentType, Type.EmptyTypes);
            Factories.TryAdd(componentType, factory);
        }

        // Built with no extra arguments, so every constructor parameter must come from the scope's
        // services.
        return (IComponent)factory(services, []);
    }

    /// <summary>
    /// Puts the hook over whatever already registered against
    /// <see cref="IComponentActivator"/>. Registers once per service collection.
    /// </summary>
    internal static void Register(IServiceCollection services)
    {
        // Checked by the hook's own service type, so a repeat call does not wrap the hook in
        // itself.
        if (services.Any(d => d.ServiceType == typeof(BevToolsActivatorHook)))
            return;

        // The activator registered before this one becomes the inner one.
        BevToolsInnerActivator.MoveExisting(services);

        // The inner activator and log buffer are optional: a missing context or no prior activator
        // leaves each null.
        services.AddScoped(sp => new BevToolsActivatorHook(sp, sp.GetService<BevToolsInnerActivator>()?.Activator, sp.GetService<BevToolsLoaderContext>()?.AutoStartLogs));
        services.AddScoped<IComponentActivator>(sp => sp.GetRequiredService<BevToolsActivatorHook>());
    }

    private sealed class UntrackedActivator : IComponentActivator
    {
        private readonly BevToolsActivatorHook _hook;

        public UntrackedActivator(BevToolsActivatorHook hook)
        {
            _hook = hook;
        }

        public IComponent CreateInstance([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] Type componentType)
            => _hook.CreateUntracked(componentType);
    }
}
