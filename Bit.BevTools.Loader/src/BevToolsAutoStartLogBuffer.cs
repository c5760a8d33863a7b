using Microsoft.Extensions.Logging;

namespace Bit.BevTools;

/// <summary>
/// Keeps a circuit's log entries, copied out of the app's ILogger, until
/// BevTools is attached and takes them (<see cref="Take"/>). Holds at most its
/// capacity, and with a budget only as many entries as the shared pool allows;
/// entries that do not fit are counted as dropped.
/// </summary>
internal sealed class BevToolsAutoStartLogBuffer(int capacity, string owner, BevToolsAutoStartLogs? budget = null)
{
    // The pool shared with other buffers, or null without a budget, in which
    // case only this buffer's capacity limits what it keeps.
    private BevToolsAutoStartLogs? _pool = budget;
    private readonly object _lock = new();
    private readonly Queue<BevToolsAutoStartLogEntry> _entries = new();
    /// <summary>
    /// Six slots cover Trace through None; levels outside that range are not counted.
    /// </summary>
    private readonly int[] _counts = new int[6]; // indexed by LogLevel: Trace = 0 .. None = 5

    /// <summary>
    /// A capacity of 0 or less still keeps one entry.
    /// </summary>
    private readonly int _capacity = Math.Max(1, capacity);

    // Every owner keeps the buffer while it still needs it; the last one out
    // takes the entries (see Leave).
    private bool _taken;
    private int _held;
    /// <summary>
    /// Starts at 1 for the scope that created the buffer; each Join adds one and each Leave takes
    /// one.
    /// </summary>
    private int _owners = 1;

    // When the first entry this buffer kept was copied out.
    public DateTimeOffset? Since { get; private set; }

    public string Owner { get; } = owner;
    public int Dropped { get; private set; }

    /// <summary>
    /// Whether <see cref="Take"/> already gave the entries away: Add does
    /// nothing once this holds.
    /// </summary>
    public bool IsTaken => Volatile.Read(ref _taken);
    public int Held => Volatile.Read(ref _held);

    /// <summary>
    /// Whether the shared pool currently tracks this buffer
    /// (see <see cref="BevToolsAutoStartLogs.Pool"/>).
    /// </summary>
    internal bool Tracked { get; set; }

    /// <summary>
    /// Keeps this entry for the panel, or counts it dropped
    /// (BevToolsLoaderOptions.MaxLogs) when there is no room for it, making room
    /// by dropping the oldest entry.
    /// </summary>
    public void Add(BevToolsAutoStartLogEntry entry)
    {
        // The pool is asked outside this buffer's lock, and only while this
        // buffer has room of its own.
        var reserved = false;

        if (_pool is not null)
        {
            bool hasRoom;

            // Only room is checked here; the pool is asked after this lock is let go, so the two
            // locks are never held together.
            lock (_lock)
            {
                if (_taken)
                    return;

                hasRoom = _entries.Count < _capacity;
            }

            // Reserving while this buffer is full would take pool room it cannot use.
            reserved = hasRoom && _pool.TryReserve(this);
        }

        lock (_lock)
        {
            if (_taken)
            {
                // Taken meanwhile: give back what was reserved.
                if (reserved)
                {
                    // Take already released what it held and forgot this buffer; this reservation
                    // came after, so both must be undone here.
                    _pool!.Release(1);
                    _pool.Forget(this);
                }

                return;
            }

            // Set from the first entry seen, even if that entry is then dropped.
            Since ??= entry.At;

            // Every entry is counted by level, kept or dropped.
            Count(entry);

            // Non short circuit or: with no pool only capacity matters, with one the reservation
            // must have succeeded.
            if (_entries.Count < _capacity && (_pool is null | reserved))
            {
                _entries.Enqueue(entry);
                Volatile.Write(ref _held, _entries.Count);

                return;
            }

            // No room: the oldest of this buffer's own entries makes room.
            if (reserved)
            {
                // Replacing an entry leaves the pool's total unchanged, so the reservation goes
                // back.
                _pool!.Release(1);
            }

            Dropped++;

            // With an empty queue there is nothing to swap out; the entry is only counted.
            if (_entries.Count == 0)
                return; // degenerate capacity / entry combination: counted, nothing held

            _entries.Dequeue();
            // Swaps oldest for newest: the held count stays the same, so _held needs no update.
            _entries.Enqueue(entry);
        }
    }

    /// <summary>
    /// Drops this buffer's oldest entry for the pool, counting it as dropped.
    /// </summary>
    internal bool GiveUpOldest()
    {
        lock (_lock)
        {
            if (_taken || _entries.Count == 0)
                return false;

            _entries.Dequeue();

            Dropped++;
            Volatile.Write(ref _held, _entries.Count);
            return true;
        }
    }

    /// <summary>
    /// Adds another owner, unless <see cref="Take"/> already happened.
    /// </summary>
    internal bool Join()
    {
        lock (_lock)
        {
            if (_taken)
                return false;

            _owners++;
            return true;
        }
    }

    /// <summary>
    /// The opposite of Join: the last owner out takes the entries, which frees
    /// them.
    /// </summary>
    internal void Leave()
    {
        lock (_lock)
        {
            // Entries are only taken once every owner has left; a Join after that fails.
            if (--_owners != 0)
                return;

            Take(out _);
        }
    }

    private void Count(BevToolsAutoStartLogEntry entry)
    {
        if (entry.Level is >= LogLevel.Trace and <= LogLevel.None)
            _counts[(int)entry.Level]++;
    }

    /// <summary>
    /// Gives the kept entries away, once: later calls get null. Also gives back
    /// the counts per log level.
    /// </summary>
    public BevToolsAutoStartLogEntry[] Take(out int[] counts)
    {
        lock (_lock)
        {
            // Counts go out on every call, even after the entries were taken.
            counts = (int[])_counts.Clone();

            if (_taken)
                return null!; // whatever owned these entries before already took them

            Volatile.Write(ref _taken, true);

            var entries = _entries.ToArray();
            _entries.Clear();
            Volatile.Write(ref _held, 0);

            if (_pool is not null)
            {
                // Frees the pool room these entries held so other buffers can use it.
                _pool.Release(entries.Length);
                _pool.Forget(this);
            }

            return entries;
        }
    }
}
