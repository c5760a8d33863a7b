namespace Bit.Braretor;

/// <summary>
/// Upscaling is the expensive part of an image layer's drawing, and unlike most things it depends only on the
/// <i>source</i> image, not on the position, opacity or blend mode, so it is prepared once per render, for the layers
/// that now use the same bitmap.
/// </summary>
internal sealed class BraretorLayerImageCache
{
    private readonly Dictionary<Key, Entry> _entries = [];
    private int _composite;

    public void Begin() => _composite++;

    public BraretorImageBuffer GetOrAdd(BraretorImageLayer layer, BraretorOperationContext context)
    {
        // Position, opacity and blend mode are not part of the key, so layers that differ only in
        // those share one prepared image.
        var key = new Key(layer.Image, layer.Pipeline, layer.Filter, layer.PrepareScale());
        if (!_entries.TryGetValue(key, out var entry))
        {
            entry = new(layer.PrepareImage(context));
            _entries[key] = entry;
        }

        // Marks the entry as used in this render so End keeps it.
        entry.Composite = _composite;
        return entry.Pixels;
    }

    public void End()
    {
        // Entries not used in the render that just ended are disposed; the snapshot allows removal
        // while iterating.
        foreach (var (key, entry) in _entries.Where(e => e.Value.Composite != _composite).ToArray())
        {
            entry.Pixels.Dispose();
            _entries.Remove(key);
        }
    }

    /// <summary>
    /// Disposes every prepared image whether or not it is in use.
    /// </summary>
    public void Clear()
    {
        foreach (var entry in _entries.Values)
        {
            entry.Pixels.Dispose();
        }

        _entries.Clear();
    }

    private readonly record struct Key(
        BraretorImageBuffer Image,
        BraretorImagePipeline Pipeline,
        BraretorResamplingFilter Filter,
        double Scale);

    private sealed class Entry(BraretorImageBuffer pixels)
    {
        public BraretorImageBuffer Pixels { get; } = pixels;
        public int Composite { get; set; }
    }
}
