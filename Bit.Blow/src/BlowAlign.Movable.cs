namespace Bit.Blow;

public static partial class BlowAlign
{
    /// <summary>The nodes align and distribute may move: draggable and not hidden.</summary>
    private static List<BlowNode> Movable(IEnumerable<BlowNode> nodes)
        => nodes.Where(n => n.Draggable && !n.Hidden).ToList();
}
