namespace Bit.Braretor;

// =========================================================
//  BraretorEditHistory — historique linéaire borné des documents
//
//  Entrées = documents COMPLETS (source + pipeline + annotations).
//  Le nombre d'entrées est borné par MaxDepth (l'entrée d'origine
//  n'est jamais expulsée) et les entrées transitoires (frappe
//  clavier / glisser) sont fusionnées en une seule entrée.
// =========================================================
public sealed class BraretorEditHistory
{
    private readonly List<BraretorHistoryEntry> _entries = new();
    /// <summary>
    /// Only meaningful while Position is the last entry; IsTransientOpen also requires that.
    /// </summary>
    private bool _transientOpen;
    public BraretorEditHistory(BraretorImageDocument initial, int maxDepth = 100, string label = "Original")
    {
        ArgumentNullException.ThrowIfNull(initial);
        // At least one entry, the original, must always exist.
        if (maxDepth < 1) throw new ArgumentOutOfRangeException(nameof(maxDepth));
        MaxDepth = maxDepth;
        _entries.Add(new BraretorHistoryEntry(initial, label, DateTimeOffset.UtcNow));
        Position = 0;
    }
    public int MaxDepth { get; }
    public BraretorImageDocument Current => _entries[Position].Document;
    public IReadOnlyList<BraretorHistoryEntry> Entries => _entries;

    /// <summary>
    /// Index of the current entry (0 = original).
    /// </summary>
    public int Position { get; private set; }

    public bool CanUndo => Position > 0;
    public bool CanRedo => Position < _entries.Count - 1;
    /// <summary>
    /// Undo, redo or GoTo clear the flag, so a later transient edit starts a new entry instead of
    /// overwriting an old one.
    /// </summary>
    public bool IsTransientOpen => _transientOpen && Position == _entries.Count - 1;
    public event Action<BraretorImageDocument>? Changed;

    /// <summary>
    /// Validate an edit (discrete action): truncates the redo tail,
    /// appends, enforces MaxDepth (never evicting the original entry)
    /// and closes any transient group.
    /// </summary>
    public void Push(BraretorImageDocument document, string label)
    {
        ArgumentNullException.ThrowIfNull(document);
        _transientOpen = false;
        // A new edit after undo discards the redo tail.
        if (Position < _entries.Count - 1)
            _entries.RemoveRange(Position + 1, _entries.Count - Position - 1);
        _entries.Add(new BraretorHistoryEntry(document, label, DateTimeOffset.UtcNow));
        // Evicting index 1 keeps the original at index 0; the floor of 2 keeps original plus
        // latest even when MaxDepth is 1.
        if (_entries.Count > Math.Max(2, MaxDepth))
            _entries.RemoveAt(1);
        Position = _entries.Count - 1;
        // Changed is raised after Position is updated, so handlers read the new Current.
        Changed?.Invoke(Current);
    }

    /// <summary>
    /// Transient edit (drag / keystroke): the first call of the group
    /// behaves like <see cref="Push"/>, the following ones replace
    /// that same entry.
    /// </summary>
    public void PushTransient(BraretorImageDocument document, string label)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (IsTransientOpen)
        {
            // Replaces only the document; the label and timestamp of the group's first entry are
            // kept.
            _entries[Position] = _entries[Position] with { Document = document };
            Changed?.Invoke(Current);
            return;
        }
        Push(document, label);
        // Set after Push, which clears the flag, so the next transient call merges into this
        // entry.
        _transientOpen = true;
    }

    public bool CommitTransient(BraretorImageDocument document, string label)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Returns false when no group is open; the document is then not recorded.
        if (!IsTransientOpen) return false;
        _transientOpen = false;
        // Reference comparison: an equal but distinct document still counts as a change and raises
        // Changed.
        bool changed = !ReferenceEquals(document, Current);
        _entries[Position] = _entries[Position] with { Document = document, Label = label };
        if (changed)
            Changed?.Invoke(Current);
        return true;
    }
    public BraretorImageDocument Undo()
    {
        if (CanUndo)
        {
            _transientOpen = false;
            Position--;
            Changed?.Invoke(Current);
        }
        return Current;
    }
    public BraretorImageDocument Redo()
    {
        if (CanRedo)
        {
            _transientOpen = false;
            Position++;
            Changed?.Invoke(Current);
        }
        return Current;
    }
    public BraretorImageDocument GoTo(int index)
    {
        // Unlike Undo and Redo, an out-of-range index throws instead of being ignored.
        if (index < 0 || index >= _entries.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        // Going to the current index keeps an open transient group and raises nothing.
        if (index != Position)
        {
            _transientOpen = false;
            Position = index;
            Changed?.Invoke(Current);
        }
        return Current;
    }
}

/// <summary>
/// One linear history entry (document + label + timestamp).
/// </summary>
public sealed record BraretorHistoryEntry(BraretorImageDocument Document, string Label, DateTimeOffset Timestamp)
{
    /// <summary>
    /// Overrides the positional property as get-only, so with-expressions cannot set a new
    /// Timestamp.
    /// </summary>
    public DateTimeOffset Timestamp { get; } = Timestamp;

    /// <summary>
    /// Rough size estimate (fixed record overhead + weight of the
    /// pipeline / annotation lists + paint strokes of the layer tree
    /// ~12 bytes/point).
    /// </summary>
    public int EstimatedSize
    {
        get
        {
            // Computed in long so large stroke counts cannot overflow before the clamp to
            // int.MaxValue.
            long size = 128
                + Document.Pipeline.Count * 64L
                + Document.Annotations.Count * 256L
                + SizeOf(Document.Layers);
            return (int)Math.Min(int.MaxValue, size);
        }
    }

    private static long SizeOf(IReadOnlyList<BraretorLayer> layers)
    {
        long size = 0;
        foreach (BraretorLayer layer in layers)
        {
            // Fixed overhead per layer; group layers add their children recursively, and paint
            // layers add 96 per stroke plus 12 per point.
            size += 256;
            if (layer is BraretorPaintLayer paint)
                size += paint.Strokes.Sum(s => 96L + s.Points.Count * 12L);
            else if (layer is BraretorGroupLayer group)
                size += SizeOf(group.Layers);
        }
        return size;
    }
}
