namespace Bit.Blow;

/// <summary>
/// Options for <see cref = "BitBlow.FitView"/>.
/// </summary>
public sealed class BlowFitViewOptions
{
    /// <summary>Fraction of the viewport added as breathing room. Default 0.1.</summary>
    public double Padding { get; set; } = 0.1;

    /// <summary>Whether hidden nodes count toward the fit. Default false.</summary>
    public bool IncludeHiddenNodes { get; set; }

    /// <summary>Clamp the computed zoom to a minimum.</summary>
    public double? MinZoom { get; set; }

    /// <summary>Clamp the computed zoom to a maximum.</summary>
    public double? MaxZoom { get; set; }

    /// <summary>Animation duration in milliseconds; 0 = jump. Default 0.</summary>
    public int Duration { get; set; }

    /// <summary>
    /// When non-null, fit these nodes instead of all (or all visible) nodes.
    /// </summary>
    public IEnumerable<BlowNode>? Nodes { get; set; }
}
