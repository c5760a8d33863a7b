using System.Text.Json.Nodes;

namespace Bit.Blow;

/// <summary>
/// A saved diagram: the graph, its viewport and free metadata, as read and written by <see cref="BlowSerializer"/>.
/// </summary>
public sealed class BlowDocument
{
    /// <summary>The schema version the document is written in.</summary>
    public int Version { get; set; } = 1;

    public string? Id { get; set; }

    /// <summary>Free data kept with the document and written back unchanged.</summary>
    public JsonObject? Metadata { get; set; }

    public BlowViewport? Viewport { get; set; }

    public List<BlowNode> Nodes { get; set; } = [];

    public List<BlowEdge> Edges { get; set; } = [];
}
