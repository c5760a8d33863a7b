/*
 * Declares the option and flag enums used by the library's settings and its diagnostic captures.
 * The two [Flags] enums give each member its own bit, so values combine with | and are tested with
 * HasFlag. Their All member is the OR of every named bit.
 */
namespace Bit.Belemetry;

internal enum BelemetryAzureMonitorLiveTelemetryType
{
    Request,
    Dependency,
    Exception,
    Event,
    Trace,
}

public enum BelemetryBrowserTransport
{
    Auto,
    Direct,
    Relay,
}

public enum BelemetryCompression
{
    None,
    Gzip,
}

/// <summary>Event categories carried by an offline diagnostic capture - select exactly what a destination needs.</summary>
[Flags]
public enum BelemetryDiagnosticCategories
{
    None = 0,
    Navigation = 1 << 0,
    Component = 1 << 1,
    Exception = 1 << 2,
    Http = 1 << 3,
    JsInterop = 1 << 4,
    Browser = 1 << 5,
    Circuit = 1 << 6,
    Log = 1 << 7,
    Trace = 1 << 8,
    Custom = 1 << 9,
    /// <summary>
    /// Bits 0 through 9 are set, so All equals 1023, and a value tested against it matches any
    /// single category.
    /// </summary>
    All = Navigation | Component | Exception | Http | JsInterop | Browser | Circuit | Log | Trace | Custom,
}

public enum BelemetryCaptureTriggerKind
{
    Manual,
    Automatic,
}

/// <summary>
/// Diagnostic bundle sections.
/// </summary>
[Flags]
public enum BelemetryBundleSections
{
    None = 0,
    Release = 1 << 0,
    Exceptions = 1 << 1,
    Timeline = 1 << 2,
    Browser = 1 << 3,
    Components = 1 << 4,
    Snapshots = 1 << 5,
    Description = 1 << 6,
    /// <summary>
    /// Bits 0 through 6 are set, so All equals 127.
    /// </summary>
    All = Release | Exceptions | Timeline | Browser | Components | Snapshots | Description,
}
