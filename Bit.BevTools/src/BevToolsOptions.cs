using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Bit.BevTools;

/// <summary>Configuration for BevTools.</summary>
public sealed class BevToolsOptions
{
    /// <summary>Master switch. Null resolves to enabled in Development and disabled in Production.</summary>
    public bool? Enabled { get; set; }

    /// <summary>
    /// Capacity limits: each store keeps this many of its newest entries.
    /// </summary>
    public int MaxEvents { get; set; } = 5_000;

    public int MaxRendersPerComponent { get; set; } = 100;

    public int MaxTrackedComponents { get; set; } = 10_000;

    /// <summary>
    /// Measured in seconds.
    /// </summary>
    public int DisposedComponentRetentionSeconds { get; set; } = 60;

    public int MaxErrors { get; set; } = 500;

    public int MaxHttpRequests { get; set; } = 1_000;

    public int MaxJsInteropCalls { get; set; } = 2_000;

    public int MaxLogs { get; set; } = 2_000;

    public int MaxStateChangesPerProvider { get; set; } = 100;

    public int MaxFindings { get; set; } = 200;

    // --- Capture switches ------------------------------------------------------
    // Each turns off one instrumentation path.

    /// <summary>
    /// Why a component rendered: parameter diffs against the previous snapshot,
    /// cascading parameters, and explicit <c>OnRenderRequested</c> notifications.
    /// </summary>
    public bool TrackRenderCauses { get; set; } = true;

    /// <summary>
    /// Represent individual renders as correlatable events. <b>Off by default.</b>
    /// </summary>
    public bool RecordRenderEvents { get; set; }

    /// <summary>HTTP request telemetry.</summary>
    public bool TrackHttp { get; set; } = true;

    /// <summary>Record request headers (sensitive values already redacted).</summary>
    public bool CaptureHttpHeaders { get; set; } = true;

    /// <summary>Record request bodies (capped bytes, decoded as text).</summary>
    public bool CaptureHttpBodies { get; set; }

    /// <summary>
    /// Byte cap applied when CaptureHttpBodies is on.
    /// </summary>
    public int MaxHttpBodyBytes { get; set; } = 64 * 1024;

    /// <summary>Record the .NET method that initiated an HTTP request — one stack walk each.</summary>
    public bool CaptureHttpCallers { get; set; } = true;

    // --- Logging filter ---------------------------------------------------------

    /// <summary>Capture <c>ILogger</c> records.</summary>
    public bool TrackLogs { get; set; } = true;

    /// <summary>Log records below this level are not ingested (cost control). Default: Debug.</summary>
    public LogLevel MinimumLogLevel { get; set; } = LogLevel.Debug;

    /// <summary>Include (bounded) caller frames on log records. Default off.</summary>
    public bool CaptureLogCallers { get; set; }

    // --- JavaScript interop ---------------------------------------------------

    /// <summary>
    /// C#→JS calls through <c>IJSRuntime</c> and JS→C# invocations.
    /// </summary>
    public bool TrackJsInterop { get; set; } = true;

    /// <summary>Track JavaScript module references.</summary>
    public bool TrackJsModuleReferences { get; set; } = true;

    /// <summary>Enable the browser bridge.</summary>
    public bool EnableBrowserBridge { get; set; } = true;

    /// <summary>WebSocket activity.</summary>
    public bool TrackWebSockets { get; set; } = true;

    // --- Responsiveness ---------------------------------------------------------

    /// <summary>Long renderer frames and slow interactions.</summary>
    public bool TrackResponsiveness { get; set; } = true;

    /// <summary>
    /// Use framework-provided instrumentation when available on the installed runtime.
    /// Switch off to rely on the public APIs alone.
    /// </summary>
    public bool UseFrameworkInstrumentation { get; set; } = true;

    /// <summary>
    /// Inspect component state at render time and diff it against the previous render.
    /// Off records component identity and timing only.
    /// </summary>
    public bool CaptureComponentStateOnRender { get; set; } = true;

    /// <summary>Maximum nesting depth of inspected component state.</summary>
    public int MaxInspectionDepth { get; set; } = 6;

    /// <summary>Maximum items read from each collection during inspection.</summary>
    public int MaxCollectionItems { get; set; } = 100;

    /// <summary>Maximum characters taken from any inspected string.</summary>
    public int MaxStringLength { get; set; } = 2_000;

    /// <summary>
    /// Who may read captured diagnostics. Null (default) resolves by hosting environment.
    /// </summary>
    public BevToolsValueAccess? ValueAccess { get; set; }

    /// <summary>Additional sensitive-name patterns.</summary>
    public List<string> SensitiveNamePatterns { get; } = [];

    // Registrations deferred from fluent calls made before AddBevTools. Internal plumbing — not API surface.
    internal List<Action<IServiceCollection>> ServiceRegistrations { get; } = [];

    // Configuration problems, reported at startup instead of being silently ignored.
    internal List<string> ConfigurationProblems { get; } = [];

    /// <summary>Namespaces whose components are hidden from the panel.</summary>
    public List<string> HiddenComponentNamespaces { get; } = [];

    /// <summary>Components for which <c>predicate(type)</c> is true are neither registered nor shown.</summary>
    public List<Func<Type, bool>> IgnoreComponentPredicates { get; } = [];

    /// <summary>Thresholds and switches for native diagnostic rules.</summary>
    public BevToolsDiagnosticsOptions Diagnostics { get; } = new();

    /// <summary>Visual presentation.</summary>
    public BevToolsUiOptions Ui { get; } = new();

    /// <summary>Extensions to register at startup.</summary>
    public List<IBevToolsExtension> Extensions { get; } = [];

    /// <summary>
    /// Register a custom DevTools panel. A panel registered earlier with the same
    /// <paramref name="id"/> is replaced; built-in panel ids are rejected.
    /// </summary>
    public BevToolsOptions AddPanel<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)] TComponent>(
        string id, string title, int order = 100, string? requiredPlatform = null)
        where TComponent : IComponent
    {
        // A null, empty or whitespace-only id or title throws ArgumentException before anything
        // changes.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        // Checked before any removal, so a rejected id leaves Extensions untouched.
        if (BevToolsPanel.IsBuiltInPanelId(id))
        {
            throw new ArgumentException(
                $"Panel id '{id}' is a built-in panel's; choose another.",
                nameof(id));
        }

        // Replacement matches the id exactly and is case-sensitive. Only panel extensions are
        // removed; other extensions stay.
        Extensions.RemoveAll(e => e is BevToolsPanelExtension p && p.Panel.Id == id);
        // The new entry is appended at the end, not at the replaced entry's position.
        // DynamicallyAccessedMembers keeps TComponent's members through trimming, since its Type
        // is stored for later use.
        Extensions.Add(new BevToolsPanelExtension(new BevToolsPanelDescriptor(id, title, typeof(TComponent), order)
        {
            RequiredPlatform = requiredPlatform,
        }));

        // Returning this lets calls chain.
        return this;
    }

    /// <summary>The master switch's resolved value, set by <c>BevToolsRegistration</c>.</summary>
    internal bool ResolvedEnabled { get; set; }
}
