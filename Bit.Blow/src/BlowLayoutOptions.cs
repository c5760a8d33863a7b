namespace Bit.Blow;

/// <summary>
/// Base class for layout algorithms that arrange nodes.
/// </summary>
public abstract class BlowLayoutOptions : IBlowLayout
{
    public abstract void Arrange(IReadOnlyList<BlowNode> nodes, IReadOnlyList<BlowEdge> edges);

    /// <summary>
    /// This is the origin fraction used to convert between node positions and top-left corners.
    /// </summary>
    public BlowXYPosition NodeOrigin { get; set; }
}
