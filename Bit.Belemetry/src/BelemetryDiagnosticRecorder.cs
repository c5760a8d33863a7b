/*
 * Keeps a bounded, in-memory record of diagnostics behind one lock. It holds activity and failure
 * events under a shared byte estimate, exception groups keyed by fingerprint, per-component render
 * totals and captures waiting to be collected. Each limit that forces data out adds to a named
 * counter that Dropped reports. Automatic captures take two steps: TryBeginAutomaticCapture
 * reserves a slot and returns the current generation, and EndAutomaticCapture stores the result
 * only if Purge has not advanced the generation in between.
 */
using System.Diagnostics;

namespace Bit.Belemetry;

internal sealed class BelemetryDiagnosticRecorder
{
    private readonly BelemetryDiagnosticsOptions _options;
    private readonly object _lock = new();
    private readonly Queue<BelemetryDiagnosticEvent> _activity = new();
    private readonly Queue<BelemetryDiagnosticEvent> _failures = new();
    private readonly Dictionary<string, GroupState> _groups = new(StringComparer.Ordinal);
    private readonly List<BelemetryDiagnosticSnapshot> _snapshots = new();
    private readonly List<BelemetryDiagnosticCapture> _pending = new();
    private readonly Dictionary<string, DateTimeOffset> _lastTriggers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _dropped = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (int Count, double Milliseconds)> _renders = new(StringComparer.Ordinal);
    private readonly long _start = Stopwatch.GetTimestamp();
    private readonly DateTimeOffset _anchor = DateTimeOffset.UtcNow;
    private readonly List<BelemetryDiagnosticsService> _owners = new();
    private long _sequence;
    private long _bytes;
    private int _capturesInProgress;
    /// <summary>
    /// Advanced only by a Purge that discards captures; a capture begun under an older generation
    /// is thrown away when it ends.
    /// </summary>
    private long _generation;
    private long _revokedGeneration;

    public BelemetryDiagnosticRecorder(BelemetryDiagnosticsOptions options) => _options = options;

    public BelemetryDiagnosticsService? Owner
    {
        get
        {
            lock (_lock) return _owners.FirstOrDefault(o => !o.IsDisposed);
        }
    }

    public bool IsClosed { get; private set; }

    public void AddOwner(BelemetryDiagnosticsService owner)
    {
        lock (_lock)
            if (!_owners.Contains(owner)) _owners.Add(owner);
    }

    /// <summary>
    /// Returns how many owners remain; the recorder is marked closed only when none remain and the
    /// caller asks for it, and nothing here clears that flag.
    /// </summary>
    public int RemoveOwner(BelemetryDiagnosticsService owner, bool closeWhenUnowned)
    {
        lock (_lock)
        {
            _owners.Remove(owner);
            if (_owners.Count == 0 && closeWhenUnowned) IsClosed = true;
            return _owners.Count;
        }
    }

    /// <summary>
    /// Replays the other recorder's events in time order through Add, so this recorder's limits
    /// apply and any overflow is counted as dropped here.
    /// </summary>
    public void Import(BelemetryDiagnosticRecorder other)
    {
        foreach (var e in other.Events()) Add(e);
    }

    public event Action<BelemetryDiagnosticCapture>? CaptureAdded;

    public long NextSequence() => Interlocked.Increment(ref _sequence);
    public double ElapsedMilliseconds() => Stopwatch.GetElapsedTime(_start).TotalMilliseconds;

    /// <summary>
    /// Failures have their own queue so a burst of ordinary activity cannot push them out. Count
    /// limits below 1 act as 1, and the memory cap has a 16 KiB floor, so a MaxMemoryBytes of 0
    /// evicts above 16384 bytes. Memory eviction takes the oldest activity first and always leaves
    /// at least one event.
    /// </summary>
    public void Add(BelemetryDiagnosticEvent e)
    {
        lock (_lock)
        {
            (e.IsFailure ? _failures : _activity).Enqueue(e);
            _bytes += e.EstimatedBytes;
            while (_activity.Count > Math.Max(1, _options.MaxEvents)) Evict(_activity, "activity_limit");
            while (_failures.Count > Math.Max(1, _options.MaxFailureEvents)) Evict(_failures, "failure_limit");
            while (_bytes > Math.Max(16 * 1024, _options.MaxMemoryBytes) && _activity.Count + _failures.Count > 1)
                Evict(_activity.Count > 0 ? _activity : _failures, "memory_limit");
        }
    }

    /// <summary>
    /// Drops the oldest event in the queue and subtracts its size; the caller holds the lock and
    /// the queue is not empty.
    /// </summary>
    private void Evict(Queue<BelemetryDiagnosticEvent> ring, string reason)
    {
        var removed = ring.Dequeue();
        _bytes -= removed.EstimatedBytes;
        CountDroppedLocked(reason);
    }

    public void CountDropped(string reason, int count = 1)
    {
        if (count <= 0) return;
        lock (_lock) CountDroppedLocked(reason, count);
    }

    private void CountDroppedLocked(string reason, int count = 1)
        => _dropped[reason] = _dropped.TryGetValue(reason, out var current) ? current + count : count;

    /// <summary>
    /// Copies both queues under the lock, then sorts outside it by TimeUnixNano with Sequence
    /// breaking ties, so failures and activity interleave chronologically.
    /// </summary>
    public List<BelemetryDiagnosticEvent> Events()
    {
        List<BelemetryDiagnosticEvent> all;
        lock (_lock)
        {
            all = new List<BelemetryDiagnosticEvent>(_activity.Count + _failures.Count);
            all.AddRange(_activity);
            all.AddRange(_failures);
        }
        all.Sort((a, b) => a.TimeUnixNano == b.TimeUnixNano ? a.Sequence.CompareTo(b.Sequence) : a.TimeUnixNano.CompareTo(b.TimeUnixNano));
        return all;
    }

    public Dictionary<string, int> Dropped()
    {
        lock (_lock) return new Dictionary<string, int>(_dropped, StringComparer.Ordinal);
    }

    /// <summary>
    /// When a new fingerprint arrives at capacity, the group with the oldest LastSeen is evicted
    /// first. A group keeps up to 10 distinct releases and only its 5 latest occurrences, while
    /// Count and LastSeen reflect every call.
    /// </summary>
    public void CountException(BelemetryDiagnosticException exception, BelemetryExceptionOccurrence occurrence)
    {
        lock (_lock)
        {
            if (!_groups.TryGetValue(exception.Fingerprint, out var group))
            {
                if (_groups.Count >= Math.Max(1, _options.MaxExceptionGroups))
                {
                    var oldest = _groups.Values.MinBy(g => g.LastSeen)!;
                    _groups.Remove(oldest.Fingerprint);
                    CountDroppedLocked("exception_group_limit");
                }
                group = new GroupState
                {
                    Fingerprint = exception.Fingerprint,
                    Version = exception.CustomFingerprint ? "custom" : "1",
                    ExceptionType = exception.Type,
                    MessageTemplate = exception.MessageTemplate,
                    Anchor = exception.Anchor,
                    Classification = exception.Classification,
                    FirstSeen = occurrence.Time,
                };
                _groups.Add(group.Fingerprint, group);
            }
            group.Count++;
            group.LastSeen = occurrence.Time;
            if (occurrence.Release is string release && !group.Releases.Contains(release) && group.Releases.Count < 10)
                group.Releases.Add(release);
            group.Occurrences.Add(occurrence);
            if (group.Occurrences.Count > 5) group.Occurrences.RemoveAt(0);
        }
    }

    /// <summary>
    /// Newest groups come first; the release and occurrence lists are copied so later counting does
    /// not change what the caller holds.
    /// </summary>
    public List<BelemetryExceptionGroup> Groups()
    {
        lock (_lock) return _groups.Values
            .OrderByDescending(g => g.LastSeen)
            .Select(g => new BelemetryExceptionGroup
            {
                Fingerprint = g.Fingerprint,
                FingerprintVersion = g.Version,
                ExceptionType = g.ExceptionType,
                MessageTemplate = g.MessageTemplate,
                Anchor = g.Anchor,
                Classification = g.Classification,
                Count = g.Count,
                FirstSeen = g.FirstSeen,
                LastSeen = g.LastSeen,
                Releases = [.. g.Releases],
                Occurrences = [.. g.Occurrences]
            }).ToList();
    }

    public List<BelemetryDiagnosticSnapshot> Snapshots()
    {
        lock (_lock) return _snapshots.ToList();
    }

    /// <summary>
    /// Reports the generation at entry even when refusing. Refuses when MaxPendingCaptures captures
    /// are running, or when the fingerprint fired within AutoCaptureCooldown: with a 60 second
    /// cooldown, a repeat after 30 seconds is refused and one after 90 is allowed.
    /// </summary>
    public bool TryBeginAutomaticCapture(string fingerprint, DateTimeOffset now, out long generation)
    {
        lock (_lock)
        {
            generation = _generation;
            PruneLocked(now);
            if (_capturesInProgress >= Math.Max(1, _options.MaxPendingCaptures)) return false;
            if (_lastTriggers.TryGetValue(fingerprint, out var last) && now - last < _options.AutoCaptureCooldown) return false;
            // At 128 tracked fingerprints the one that fired longest ago is forgotten, which also
            // ends its cooldown.
            if (_lastTriggers.Count >= 128) _lastTriggers.Remove(_lastTriggers.MinBy(p => p.Value).Key);
            _lastTriggers[fingerprint] = now;
            _capturesInProgress++;
            return true;
        }
    }

    /// <summary>
    /// Frees the slot even when no capture was produced. A capture whose generation no longer
    /// matches predates a discarding Purge and is dropped; -1 skips that check. Past
    /// MaxPendingCaptures the oldest pending capture goes.
    /// </summary>
    public void EndAutomaticCapture(BelemetryDiagnosticCapture? capture, long generation = -1)
    {
        lock (_lock)
        {
            _capturesInProgress = Math.Max(0, _capturesInProgress - 1);
            if (capture != null && generation >= 0 && generation != _generation)
            {
                if (_revokedGeneration > generation) CountDroppedLocked("consent_revoked_capture");
                capture = null;
            }
            if (capture is null) return;
            _pending.Add(capture);
            while (_pending.Count > Math.Max(1, _options.MaxPendingCaptures))
            {
                _pending.RemoveAt(0);
                CountDroppedLocked("pending_capture_limit");
            }
        }
        // Raised outside the lock so handlers can call back in; their exceptions are swallowed and
        // do not undo the store.
        if (capture != null)
        {
            try { CaptureAdded?.Invoke(capture); } catch { }
        }
    }

    public List<BelemetryDiagnosticCapture> Pending()
    {
        lock (_lock)
        {
            PruneLocked(DateTimeOffset.UtcNow);
            return _pending.ToList();
        }
    }

    /// <summary>
    /// Retention falls back to 30 minutes when not positive; then a capture made 31 minutes ago is
    /// removed and one made 29 minutes ago is kept.
    /// </summary>
    private void PruneLocked(DateTimeOffset now)
    {
        var retention = _options.CaptureRetention > TimeSpan.Zero ? _options.CaptureRetention : TimeSpan.FromMinutes(30);
        _pending.RemoveAll(c => now - c.CreatedAt > retention);
    }

    /// <summary>
    /// Removes events whose Feature shares any flag with features. Revoking Errors also clears
    /// exception groups and capture cooldowns. With discardCaptures, the generation advances so
    /// running captures are dropped when they end, and pending ones are dropped now.
    /// </summary>
    public void Purge(BelemetryFeatures features, bool discardCaptures)
    {
        if (features == BelemetryFeatures.None) return;
        lock (_lock)
        {
            var removed = Filter(_activity, features) + Filter(_failures, features);
            if (removed > 0) CountDroppedLocked("consent_revoked", removed);
            if ((features & BelemetryFeatures.Errors) != 0)
            {
                _groups.Clear();
                _lastTriggers.Clear();
            }
            if (discardCaptures) _revokedGeneration = ++_generation;
            if (discardCaptures && _pending.Count > 0)
            {
                CountDroppedLocked("consent_revoked_capture", _pending.Count);
                _pending.Clear();
            }
        }
    }

    /// <summary>
    /// Accumulates call count and total milliseconds per component type; after 256 types, new types
    /// are ignored while known ones keep adding.
    /// </summary>
    public void CountRender(string componentType, double milliseconds)
    {
        lock (_lock)
        {
            if (_renders.TryGetValue(componentType, out var current))
                _renders[componentType] = (current.Count + 1, current.Milliseconds + milliseconds);
            else if (_renders.Count < 256)
                _renders[componentType] = (1, milliseconds);
        }
    }

    public Dictionary<string, (int Count, double Milliseconds)> RenderStats()
    {
        lock (_lock) return new Dictionary<string, (int, double)>(_renders, StringComparer.Ordinal);
    }

    /// <summary>
    /// Rebuilds the queue with survivors in their order. _bytes is one total over both queues, so
    /// it is summed again from both; an unchanged queue returns 0 without touching it.
    /// </summary>
    private int Filter(Queue<BelemetryDiagnosticEvent> ring, BelemetryFeatures revoked)
    {
        var before = ring.Count;
        var kept = ring.Where(e => (e.Feature & revoked) == 0).ToList();
        if (kept.Count == before) return 0;
        ring.Clear();
        _bytes = 0;
        foreach (var e in kept) ring.Enqueue(e);
        foreach (var e in _activity.Concat(_failures)) _bytes += e.EstimatedBytes;
        return before - kept.Count;
    }

    private sealed class GroupState
    {
        public required string Fingerprint { get; init; }
        public required string Version { get; init; }
        public required string ExceptionType { get; init; }
        public string? MessageTemplate { get; init; }
        public string? Anchor { get; init; }
        public string? Classification { get; init; }
        public int Count { get; set; }
        public DateTimeOffset FirstSeen { get; init; }
        public DateTimeOffset LastSeen { get; set; }
        public List<string> Releases { get; } = new();
        public List<BelemetryExceptionOccurrence> Occurrences { get; } = new();
    }
}
