#nullable enable

namespace Bit.BevTools
{
    /// <summary>
    /// Shared read model of one row in the component inspector. The expansion rule lives here,
    /// with the row it describes.
    /// </summary>
    public sealed record BevToolsInspectedNode(
        string Name,
        string TypeName,
        string Display,
        BevToolsNodeKind Kind,
        string Path,
        bool HasChildren,
        int? Count = null)
    {
        /// <summary>Whether the row expands: it has children and is not a redacted, error or
        /// circular row.</summary>
        public bool IsExpandable => HasChildren && Kind is not (
            BevToolsNodeKind.Redacted or BevToolsNodeKind.Error or BevToolsNodeKind.Circular);
    }
}
