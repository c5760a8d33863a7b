using System;
using System.Collections.Generic;

namespace Bit.Belemetry;

/// <summary>
/// A bounded request for component hierarchy context.
/// </summary>
public sealed class BelemetryComponentContextRequest
{
    /// <summary>
    /// The types to look up; an empty list if none are set.
    /// </summary>
    public IReadOnlyList<string> ComponentTypes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// It has no init accessor, so the cap is always 20 and callers can't raise it.
    /// </summary>
    public int MaxComponents { get; } = 20;
    public string? Route { get; init; }
}

/// <summary>Hierarchy context for one component, included in diagnostics when available.</summary>
public sealed class BelemetryComponentInfo
{
    /// <summary>How the event is associated with this component type.</summary>
    public string Association { get; init; } = "framework";

    /// <summary>Component type, the framework name.</summary>
    public required string Type { get; init; }
    /// <summary>Key of this component instance within the captured activity.</summary>
    public string? InstanceKey { get; init; }
    /// <summary>
    /// Enclosing component types, nearest first. <c>null</c> when unavailable — the manifest then
    /// marks the hierarchy missing.
    /// </summary>
    public IReadOnlyList<string>? Ancestors { get; init; }
    /// <summary>Renders attributed to this type in the captured activity.</summary>
    public int? RenderCount { get; init; }
    /// <summary>Accumulated render time (ms) attributed to this type.</summary>
    public double? RenderMilliseconds { get; init; }
    /// <summary>
    /// This counts the events in the captured activity that are associated with this type.
    /// </summary>
    public int Events { get; init; }
    /// <summary>
    /// This counts the failure events among those associated with this type.
    /// </summary>
    public int Failures { get; init; }
    /// <summary>
    /// Where this record came from — <c>timeline</c> by default.
    /// </summary>
    public string Source { get; init; } = "timeline";
}
