/*
 * Defines the enumerations the tools share: capability and diagnostic states, panel layout and
 * theme, event and binding kinds, inspected node kinds, profile changes and render causes. Members
 * take zero-based values in declaration order, so reordering them changes their underlying
 * numbers.
 */
namespace Bit.BevTools;

public enum BevToolsCapabilityStatus
{
    Available,
    Partial,
    RequiresInstrumentation,
    RequiresIntegration,
    RequiresRuntimeSupport,
    NotReliable,
    NotAvailable,
}

public enum BevToolsDiagnosticSeverity
{
    Info,
    Warning,
    Error,
}

public enum BevToolsDock
{
    Bottom,
    Right,
}

public enum BevToolsEventBindingKind
{
    DomEvent,
    Bind,
    ChildCallback,
}

public enum BevToolsEventKind
{
    Render,
    RenderBatch,
    Lifecycle,
    UiEvent,
    StateChange,
    Navigation,
    Http,
    JsInterop,
    Error,
    Circuit,
    Browser,
    Diagnostic,
    Custom,
    Log,
}

internal enum BevToolsHttpClientAttachment
{
    None,
    InPipeline,
    Wrapped,
    Transient,
}

public enum BevToolsJsInteropDirection
{
    DotNetToJs,
    JsToDotNet,
    /// <summary>
    /// ToJs is an alias with the same underlying value as DotNetToJs, so the two compare equal and
    /// only two distinct values exist.
    /// </summary>
    ToJs = DotNetToJs,
}

/// <summary>
/// Member names are lowercased into the bev-k- CSS class of each value tree row, so renaming a
/// member changes its styling hook.
/// </summary>
public enum BevToolsNodeKind
{
    Null,
    Primitive,
    String,
    Enum,
    Object,
    Collection,
    Dictionary,
    Redacted,
    Error,
    Special,
    Circular,
}

public enum BevToolsPanelSize
{
    Small,
    Medium,
    Large,
}

public enum BevToolsProfileChangeKind
{
    Unchanged,
    Regressed,
    Improved,
    New,
    Gone,
}

public enum BevToolsRenderCause
{
    Unknown,
    Initial,
    ParentRender,
    UiEvent,
    Navigation,
    StateHasChanged,
}

public enum BevToolsSeverity
{
    Info,
    Warning,
    Error,
    /// <summary>
    /// The aliases map onto the three base values: Information and Normal equal Info, while Warn
    /// and Elevated equal Warning.
    /// </summary>
    Information = Info,
    Normal = Info,
    Warn = Warning,
    Elevated = Warning,
}

public enum BevToolsTheme
{
    Auto,
    Dark,
    Light,
}

public enum BevToolsValueAccess
{
    Full,
    Shallow,
    None,
}
