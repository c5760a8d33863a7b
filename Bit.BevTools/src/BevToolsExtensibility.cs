/*
 * Declares the contracts that extensions use to plug into the tools. An extension receives a
 * builder in Configure and adds panels, diagnostic rules, commands, state providers, value
 * formatters and hidden namespaces through it. Diagnostic rules produce their findings from a
 * context that exposes components, recorded events, options and the platform.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Bit.BevTools;

/// <summary>
/// Registered per type through AddValueFormatter; it returns the display text for a value.
/// </summary>
public delegate string BevToolsValueFormatter(object value);

public interface IBevToolsDiagnosticContext
{
    DateTimeOffset Now { get; }
    IReadOnlyList<BevToolsComponentSnapshot> Components { get; }
    bool IsFrameworkInternal(long instanceId);
    IReadOnlyList<BevToolsEvent> Events { get; }
    IEnumerable<BevToolsEvent> EventsInWindow(BevToolsEventKind kind, TimeSpan window);
    T GetOptions<T>() where T : class;
    string Platform { get; }
}

public interface IBevToolsDiagnosticRule
{
    string Id { get; }
    string Title { get; }
    string Description { get; }
    IEnumerable<BevToolsDiagnostic> Evaluate(IBevToolsDiagnosticContext context);
}

public interface IBevToolsExtension
{
    string Name { get; }
    void Configure(IBevToolsExtensionBuilder builder);
}

public interface IBevToolsExtensionBuilder
{
    IBevToolsExtensionBuilder AddPanel(BevToolsPanelDescriptor panel);
    IBevToolsExtensionBuilder AddDiagnosticRule(IBevToolsDiagnosticRule rule);
    IBevToolsExtensionBuilder AddCommand(IBevToolsCommand command);
    /// <summary>
    /// Takes a factory over the service provider rather than an instance, so the provider can be
    /// built from registered services.
    /// </summary>
    IBevToolsExtensionBuilder AddStateProvider(Func<IServiceProvider, IBevToolsStateProvider> factory);
    IBevToolsExtensionBuilder AddValueFormatter(Type type, BevToolsValueFormatter formatter);
    IBevToolsExtensionBuilder HideComponentsInNamespace(string namespacePrefix);
}

internal interface IBevToolsServiceRegistration
{
    void Apply(IServiceCollection services, bool enabled);
}

public interface IBevToolsStateProviderRegistry
{
    IDisposable Register(IBevToolsStateProvider provider);
    IReadOnlyList<IBevToolsStateProvider> Providers { get; }
}

public interface IBevToolsStateRestorer
{
    ValueTask RestoreAsync(string token, CancellationToken cancellationToken = default);
}

public interface IBevToolsTimeline
{
    /// <summary>
    /// Returns the id of the recorded event, which is passed to Complete to supply its duration and
    /// an optional detail and severity.
    /// </summary>
    long Record(BevToolsEvent bevToolsEvent);
    void Complete(long eventId, double durationMs, string? detail = null, BevToolsSeverity? severity = null);
    /// <summary>
    /// Returns an IDisposable for the activity; kind defaults to Custom when not given.
    /// </summary>
    IDisposable BeginActivity(string category, string title, string? detail = null, BevToolsEventKind kind = BevToolsEventKind.Custom);
    bool IsEnabled { get; }
}
