using System.Text.Json.Serialization;

namespace Bit.BevTools;

/// <summary>Aggregate cost of one component type's lifecycle calls across a capture, grouped by component type.</summary>
public sealed class BevToolsLifecycleTypeMetrics
{
    /// <summary>How many <c>SetParametersAsync</c> calls the type received.</summary>
    public int ParameterUpdates;
    /// <summary>Wall time <c>SetParametersAsync</c> spent actually running — the part the component's own code causes.</summary>
    public double ParameterUpdateMs;
    /// <summary>The single slowest <c>SetParametersAsync</c> — the one occurrence to look at.</summary>
    public double MaxParameterUpdateMs;
    /// <summary>
    /// Counted alongside ParameterUpdates but for event handler invocations; EventHandlerMs holds
    /// their summed time, so the average is EventHandlerMs divided by this count, and a count of
    /// zero means no average.
    /// </summary>
    public int EventHandlers;
    public double EventHandlerMs;

    /// <summary>The component's full type name.</summary>
    public required string TypeName { get; init; }

    /// <summary><see cref="TypeName"/> with a shared namespace prefix cut.</summary>
    public required string DisplayName { get; init; }
}
