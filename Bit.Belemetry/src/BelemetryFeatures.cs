namespace Bit.Belemetry;

/// <summary>
/// Feature flags gated by consent; each bit is one feature.
/// </summary>
[Flags]
public enum BelemetryFeatures
{
    None = 0,

    Errors = 1 << 0,
    PageViews = 1 << 1,
    Interactions = 1 << 2,
    Performance = 1 << 3,
    Dependencies = 1 << 4,
    Sessions = 1 << 5,
    UserTracking = 1 << 6,

    Logs = 1 << 7,
    Traces = 1 << 8,
    Metrics = 1 << 9,

    Persistence = 1 << 10,
    Events = 1 << 11,

    /// <summary>
    /// Diagnostics, Analytics and Monitoring are groupings of the single bits above and add no bits
    /// of their own.
    /// </summary>
    Diagnostics = Errors | Dependencies | Logs | Traces,
    Analytics = PageViews | Interactions | Sessions | UserTracking | Events,
    Monitoring = Performance | Metrics,

    /// <summary>
    /// What a support bundle is built from: the diagnostic signals (errors, dependencies, logs,
    /// traces) and the local store that keeps them until they are sent.
    /// </summary>
    ModificationHistoryAndDiagnosticInformationPack = Diagnostics | Persistence,

    /// <summary>
    /// All lists every single bit, so a new feature must be added here too.
    /// </summary>
    All = Errors | PageViews | Interactions | Performance | Dependencies | Sessions | UserTracking | Logs | Traces | Metrics | Persistence | Events
}
