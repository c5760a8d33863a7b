namespace Bit.BevTools;

/// <summary>One component in the tree the components tab shows.</summary>
public sealed class BevToolsComponentTreeNode
{
    public required BevToolsComponentRecord Record { get; init; }

    public List<BevToolsComponentTreeNode> Children { get; } = [];

    public int Depth { get; init; }

    public int SubtreeRenders { get; set; }

    public double SubtreeRenderMs { get; set; }
}
