using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry;

/// <summary>
/// Configures which logs are retained and exported.
/// </summary>
public sealed class BelemetryLoggingOptions
{
    /// <summary>Backing store for <see cref="MinimumLevel"/>.</summary>
    private LogLevel minimumLevel = LogLevel.Information;

    /// <summary>Backing store for <see cref="IncludeScopes"/>.</summary>
    private bool includeScopes = true;

    /// <summary>Backing store for <see cref="IncludeMessageTemplate"/>.</summary>
    private bool includeMessageTemplate = false;

    /// <summary>Gets the minimum log level retained and exported.</summary>
    public LogLevel MinimumLevel { get => minimumLevel; set => minimumLevel = value; }

    /// <summary>Gets logger category names excluded from log capture.</summary>
    public List<string> ExcludedCategories { get; } = new();

    /// <summary>Gets whether active logger scopes are added as log attributes.</summary>
    public bool IncludeScopes { get => includeScopes; set => includeScopes = value; }

    /// <summary>
    /// Gets whether the raw message template is attached. This is disabled by
    /// default to avoid retaining user-provided formatting templates remotely.
    /// </summary>
    public bool IncludeMessageTemplate { get => includeMessageTemplate; set => includeMessageTemplate = value; }
}
