namespace Bit.BevTools;

/// <summary>
/// What one accessibility finding says, where it is, and which component owns it.
/// </summary>
public sealed class BevToolsA11yFinding
{
    /// <summary>The stamped id of the element the finding points at, or <c>null</c> when none was given.</summary>
    public string? TargetId { get; set; }

    /// <summary>The rule name, e.g. <c>img-missing-alt</c>.</summary>
    public string Rule { get; set; } = "";

    /// <summary>The WCAG success criterion, e.g. <c>1.1.1 Non-text Content</c>.</summary>
    public string Wcag { get; set; } = "";

    /// <summary>What is wrong, phrased as a fact about the element.</summary>
    public string Message { get; set; } = "";

    /// <summary>A short rendering of the element for a glance.</summary>
    public string Element { get; set; } = "";

    /// <summary>The id of the component instance that owns the element, when known.</summary>
    public long? InstanceId { get; set; }

    /// <summary>The owning component's name, when known.</summary>
    public string? Component { get; set; }

    public string? OwnerUnknown { get; set; }
}
