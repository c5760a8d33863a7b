using System.Text;

namespace Bit.BlazorUI;

/// <summary>
/// A model-produced artifact (document / code / data) — content streams in as markdown via
/// <c>renderArtifact</c> tool calls and the canvas renderer parses it live. Revisions (a fresh
/// <c>renderArtifact</c> with the same id) bump <see cref="Version"/> and push the prior snapshot onto
/// <see cref="Versions"/>. Thread-safe: tool handlers append while renderers read.
/// </summary>
public sealed class BitAiArtifact
{
    /// <summary>
    /// All access to the builder goes under _gate; StringBuilder is not safe for concurrent use.
    /// </summary>
    private StringBuilder _content = new StringBuilder(1024);
    private readonly object _gate = new object();
    private volatile string? _cachedContent;
    private volatile int _length;
    private int _version;
    private volatile BitAiArtifactVersion[] _versions = [];

    public BitAiArtifact(string? artifactId, BitAiArtifactKind kind, string title)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArtifactId = artifactId ?? BitAiId.NewArtifactId();
        Kind = kind;
        Title = title;
        CreatedAt = UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Stable artifact id across revisions.</summary>
    public string ArtifactId { get; }

    /// <summary>Document, code, or data.</summary>
    public BitAiArtifactKind Kind { get; }

    /// <summary>Display title.</summary>
    public string Title { get; private set; }

    /// <summary>The full markdown content of the current version.</summary>
    public string Content
    {
        get
        {
            // Fast path without the lock; a null cache means content changed since the last build.
            var cached = _cachedContent;
            if (cached != null)
            {
                return cached;
            }
            lock (_gate)
            {
                // Built once per change and reused by all readers until the next append clears it.
                return _cachedContent ??= _content.ToString();
            }
        }
    }

    /// <summary>Language hint for code artifacts.</summary>
    public string? Language { get; set; }

    /// <summary>Optional link for data/site-style artifacts.</summary>
    public string? Url { get; set; }

    /// <summary>Current version number (1 for the first render, incremented per revision).</summary>
    public int Version { get; private set; } = 1;

    /// <summary>True while content is still streaming in.</summary>
    public bool IsStreaming { get; private set; } = true;

    /// <summary>Completed versions, oldest first.</summary>
    public IReadOnlyList<BitAiArtifactVersion> Versions => _versions;

    /// <summary>When the artifact was first rendered.</summary>
    public DateTimeOffset CreatedAt { get; private set; }

    /// <summary>When the artifact last changed.</summary>
    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>The domain's own payload rendered in the canvas by a host-registered component.
    /// BitAi does not interpret it.</summary>
    public IReadOnlyDictionary<string, object?>? Metadata { get; set; }

    /// <summary>Raised on the mutating thread after any change.</summary>
    public event Action<BitAiArtifact>? Changed;

    /// <summary>Appends streamed content deltas (called by the <c>renderArtifact</c> tool handler).</summary>
    public void Append(string delta)
    {
        // Empty deltas skip the lock and the notification entirely.
        if (string.IsNullOrEmpty(delta))
        {
            return;
        }
        lock (_gate)
        {
            _content.Append(delta);
            _length = _content.Length;
            _cachedContent = null;
        }
        Touch();
    }

    /// <summary>Replaces the whole content (non-streaming render).</summary>
    public void SetContent(string content)
    {
        lock (_gate)
        {
            _content.Clear();
            if (content != null)
            {
                _content.Append(content);
            }
            _length = _content.Length;
            // The given string doubles as the cache; a null content leaves the cache null so the
            // next read builds an empty string.
            _cachedContent = content;
        }
        Touch();
    }

    /// <summary>Completes the current version (<see cref="IsStreaming"/> → false, snapshot pushed onto
    /// <see cref="Versions"/>), optionally with a change summary.</summary>
    public void Complete(string? summary = null)
    {
        if (!IsStreaming)
        {
            // Already completed: attach the summary to the current version's snapshot instead of dropping it.
            var versions = _versions;
            // Only fills a summary the last snapshot lacks, and only when that snapshot is still
            // the current version, so an old version is never relabelled.
            if (summary != null && versions.Length > 0 && versions[^1] is { Summary: null } last
                && last.Version == Version)
            {
                _versions = [.. versions.AsSpan(0, versions.Length - 1), last with { Summary = summary }];
                Touch();
            }
            return;
        }
        IsStreaming = false;
        // Content is read before IsStreaming matters to writers; appends arriving after this point
        // are not in the snapshot.
        _versions = [.. _versions, new BitAiArtifactVersion(Version, Content, DateTimeOffset.UtcNow, summary)];
        Touch();
    }

    /// <summary>Starts a revision: bumps <see cref="Version"/>, clears content, resets <see cref="IsStreaming"/>.</summary>
    public void BeginRevision()
    {
        if (IsStreaming)
        {
            // An unfinished version is snapshotted before its content is cleared, so no version is
            // lost from the history.
            Complete();
        }
        Version++;
        IsStreaming = true;
        lock (_gate)
        {
            _content.Clear();
            _length = 0;
            _cachedContent = null;
        }
        Touch();
    }

    /// <summary>
    /// Overwrites the artifact's observable state from a persisted snapshot (durable text) and raises
    /// <see cref="Changed"/> so the canvas view re-renders.
    /// </summary>
    internal void RestoreState(
        string? content, int version, bool isStreaming, DateTimeOffset createdAt, DateTimeOffset updatedAt,
        IEnumerable<BitAiArtifactVersion> versions)
    {
        lock (_gate)
        {
            _content.Clear();
            if (content != null)
            {
                _content.Append(content);
            }
            _length = _content.Length;
            // The cache is never null here, unlike SetContent.
            _cachedContent = content ?? string.Empty;
        }
        Version = version;
        IsStreaming = isStreaming;
        CreatedAt = createdAt;
        _versions = System.Linq.Enumerable.ToArray(versions);
        // Set after the other fields and not via Touch, so the restored timestamp is not
        // overwritten with the current time.
        UpdatedAt = updatedAt;
        Interlocked.Increment(ref _version);
        Changed?.Invoke(this);
    }

    private void Touch()
    {
        UpdatedAt = DateTimeOffset.UtcNow;
        Interlocked.Increment(ref _version);
        Changed?.Invoke(this);
    }
}
