namespace Bit.Blow;

/// <summary>
/// A declared connection point of a node: which end it is, where it sits and what it carries.
/// </summary>
public class BlowPort
{
    /// <summary>The handle id; null for the node's unnamed handle of <see cref="Type"/>.</summary>
    public string? Id { get; set; }
    public BlowHandleType Type { get; set; }
    public BlowPosition? Position { get; set; }
    public string? Label { get; set; }
    /// <summary>The kind of value the port carries, checked by the connection type compatibility.</summary>
    public string? DataType { get; set; }
    public int? MaxConnections { get; set; }
    public int MinConnections { get; set; }
    public object? Data { get; set; }

    public BlowPort Clone() => (BlowPort)MemberwiseClone();

    /// <summary>Whether two ports hold the same values (Data by reference).</summary>
    public static bool SameValues(BlowPort? a, BlowPort? b)
        => ReferenceEquals(a, b)
           || (a is not null && b is not null
               && a.Id == b.Id && a.Type == b.Type && a.Position == b.Position && a.Label == b.Label
               && a.DataType == b.DataType && a.MaxConnections == b.MaxConnections
               && a.MinConnections == b.MinConnections && ReferenceEquals(a.Data, b.Data));
}
