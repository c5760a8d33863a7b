using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry;

/// <summary>
/// The <see cref="ILoggerProvider"/> behind <c>ILoggerFactory.AddBelemetry()</c>.
///
/// Creating the provider starts the pipeline. The host factory hands every category a logger from every
/// registered provider, so categories reach Belemetry without an explicit hook.
/// </summary>
[ProviderAlias("Belemetry")]
internal sealed class BelemetryLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    private readonly BelemetryPipeline _pipeline;
    private readonly ConcurrentDictionary<string, BelemetryLogger> _loggers = new(StringComparer.Ordinal);

    public BelemetryLoggerProvider(BelemetryPipeline pipeline)
    {
        _pipeline = pipeline;
        // Creating the provider is what starts the pipeline.
        _pipeline.Start();
    }

    internal IExternalScopeProvider? ScopeProvider { get; private set; }

    /// <summary>
    /// One logger per category. Under a race the factory may run twice, but only one instance is
    /// kept.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => _loggers.GetOrAdd(
        categoryName,
        static (name, provider) => new BelemetryLogger(name, provider, provider._pipeline),
        this);

    /// <summary>
    /// Loggers read this at call time, so setting it after loggers exist still takes effect.
    /// </summary>
    public void SetScopeProvider(IExternalScopeProvider scopeProvider) => ScopeProvider = scopeProvider;

    /// <summary>
    /// Only the logger cache is cleared here. The pipeline started in the constructor is not
    /// touched.
    /// </summary>
    public void Dispose() => _loggers.Clear();
}
