namespace Bit.BevTools;

/// <summary>
/// A thread-safe buffer of the last <c>capacity</c> items: adding to a full buffer drops the oldest.
/// </summary>
public sealed class BevToolsRingBuffer<T>(int capacity)
{
    private readonly LinkedList<T> _items = new();
    private readonly object _lock = new();

    public int Capacity { get; } = Math.Max(1, capacity);

    public int Count
    {
        get { lock (_lock) return _items.Count; }
    }

    /// <summary>How many items were dropped to make room.</summary>
    public long Dropped { get; private set; }

    public void Add(T item)
    {
        lock (_lock)
        {
            _items.AddLast(item);
            while (_items.Count > Capacity)
            {
                _items.RemoveFirst();
                Dropped++;
            }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _items.Clear();
            Dropped = 0;
        }
    }

    /// <summary>The items, oldest first.</summary>
    public T[] ToArray()
    {
        lock (_lock) return [.. _items];
    }

    /// <summary>Replaces the whole content with what <paramref name="update"/> makes of it (oldest first).</summary>
    public void Replace(Func<IEnumerable<T>, IEnumerable<T>> update)
    {
        lock (_lock)
        {
            var next = update([.. _items]).ToArray();
            _items.Clear();
            foreach (var item in next.Skip(Math.Max(0, next.Length - Capacity)))
                _items.AddLast(item);
        }
    }

    public T? FindByKey<TKey>(Func<T, TKey> key, TKey value)
    {
        lock (_lock)
        {
            // Newest first: ids grow, and recent items are the ones looked up.
            for (var node = _items.Last; node is not null; node = node.Previous)
                if (EqualityComparer<TKey>.Default.Equals(key(node.Value), value))
                    return node.Value;
            return default;
        }
    }

    public T? FindLast(Func<T, bool> predicate)
    {
        lock (_lock)
        {
            for (var node = _items.Last; node is not null; node = node.Previous)
                if (predicate(node.Value))
                    return node.Value;
            return default;
        }
    }

    /// <summary>Replaces the newest item that <paramref name="match"/> accepts; false when none does.</summary>
    public bool TryReplaceLast(Func<T, bool> match, Func<T, T> update)
    {
        lock (_lock)
        {
            for (var node = _items.Last; node is not null; node = node.Previous)
            {
                if (match(node.Value))
                {
                    node.Value = update(node.Value);
                    return true;
                }
            }
            return false;
        }
    }
}
