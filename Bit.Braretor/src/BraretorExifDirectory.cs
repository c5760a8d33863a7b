/*
 * Holds one TIFF image file directory as an immutable map from tag to value. The map is sorted, so
 * enumeration yields fields in ascending tag order. The writer relies on that order both when
 * laying out entries and when finding an entry again to patch it.
 */
using System.Collections;
using System.Collections.Immutable;

namespace Bit.Braretor;

/// <summary>An immutable TIFF image file directory: fields by tag, in tag order.</summary>
public sealed class BraretorExifDirectory : IEnumerable<KeyValuePair<ushort, BraretorExifValue>>
{
    private readonly ImmutableSortedDictionary<ushort, BraretorExifValue> _entries;

    public BraretorExifDirectory() => _entries = ImmutableSortedDictionary<ushort, BraretorExifValue>.Empty;

    private BraretorExifDirectory(ImmutableSortedDictionary<ushort, BraretorExifValue> entries) => _entries = entries;

    public int Count => _entries.Count;

    public bool Contains(ushort tag) => _entries.ContainsKey(tag);

    public BraretorExifValue? Get(ushort tag) => _entries.TryGetValue(tag, out var value) ? value : null;

    public BraretorExifDirectory With(ushort tag, BraretorExifValue value) => new(_entries.SetItem(tag, value));

    /// <summary>
    /// Returns the same instance when none of the tags is present, so removing absent pointer tags
    /// allocates nothing.
    /// </summary>
    public BraretorExifDirectory Without(params ushort[] tags) => tags.Any(_entries.ContainsKey) ? new(_entries.RemoveRange(tags)) : this;

    public IEnumerator<KeyValuePair<ushort, BraretorExifValue>> GetEnumerator() => _entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
