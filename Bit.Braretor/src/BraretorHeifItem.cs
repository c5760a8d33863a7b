namespace Bit.Braretor;

/// <summary>
/// One item of a HEIF meta box: where its data lies, its media type and the
/// property indices it carries.
/// </summary>
internal sealed class BraretorHeifItem
{
    public uint Id;
    public uint Type;
    public string? ContentType;
    public int ConstructionMethod;
    public ulong BaseOffset;
    /// <summary>
    /// An item's data can lie in several extents; they are kept in the order read, since the item's
    /// bytes are their concatenation.
    /// </summary>
    public readonly List<(ulong Offset, ulong Length)> Extents = [];
    public readonly List<BraretorHeifProperty> Properties = [];

    /// <summary>The item ids an <c>iref</c> entry names as references from this one.</summary>
    public readonly List<(uint Type, uint ToItemId)> References = [];

    public bool HasLocation;
}
