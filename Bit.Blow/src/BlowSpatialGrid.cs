namespace Bit.Blow;

/// <summary>
/// A uniform bucket grid over flow space: finds the items whose rectangle meets an area without
/// testing every item.
/// </summary>
internal sealed class BlowSpatialGrid<T>
{
    private const double CellSize = 256;

    private readonly Dictionary<(long, long), List<int>> _cells = new();
    private readonly List<(T Item, BlowRect Rect)> _items = [];

    public void Add(T item, BlowRect rect)
    {
        var index = _items.Count;
        _items.Add((item, rect));
        foreach (var cell in Cells(rect))
        {
            if (!_cells.TryGetValue(cell, out var list)) _cells[cell] = list = [];
            list.Add(index);
        }
    }

    /// <summary>Each item whose rectangle meets <paramref name="area"/> (edges touching count), once, in insertion order.</summary>
    public IEnumerable<T> Near(BlowRect area)
    {
        var found = new SortedSet<int>();
        foreach (var cell in Cells(area))
        {
            if (!_cells.TryGetValue(cell, out var list)) continue;
            foreach (var i in list)
            {
                var r = _items[i].Rect;
                if (r.Left <= area.Right && r.Right >= area.Left && r.Top <= area.Bottom && r.Bottom >= area.Top) found.Add(i);
            }
        }
        foreach (var i in found) yield return _items[i].Item;
    }

    private static IEnumerable<(long, long)> Cells(BlowRect rect)
    {
        var x0 = (long)Math.Floor(rect.Left / CellSize);
        var x1 = (long)Math.Floor(rect.Right / CellSize);
        var y0 = (long)Math.Floor(rect.Top / CellSize);
        var y1 = (long)Math.Floor(rect.Bottom / CellSize);
        // A huge or broken rectangle is clamped, so it cannot enumerate millions of cells.
        if (x1 - x0 > 64) x1 = x0 + 64;
        if (y1 - y0 > 64) y1 = y0 + 64;
        for (var x = x0; x <= x1; x++)
            for (var y = y0; y <= y1; y++)
                yield return (x, y);
    }
}
