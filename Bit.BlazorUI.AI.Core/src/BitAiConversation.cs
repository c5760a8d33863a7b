using System.Collections.Concurrent;

namespace Bit.BlazorUI;

/// <summary>
/// A conversation: an ordered, append-mostly list of <see cref="BitAiMessage"/> plus metadata (id, title, timestamps).
/// This is the top-level unit a <see cref="BitAiChatSession"/> manages and that a
/// <see cref="BitAiChatPersistentStore"/> persists.
/// </summary>
public sealed class BitAiConversation {
    /// <summary>
    /// Bumped on every Touch with Interlocked, so concurrent changes are never lost from the count.
    /// </summary>
    private int _version;
    /// <summary>Raised after a message is added or removed, the title is set, or an artifact or run is added or changes.</summary>
    public event Action<BitAiConversation>? Changed;
    private readonly object _gate = new(); // guards _messages mutation + snapshot read
    /// <summary>
    /// The array is never mutated in place; writers swap in a new array under _gate, so readers can
    /// take the reference without locking and keep a stable snapshot.
    /// </summary>
    private volatile BitAiMessage[] _messages = [];
    private readonly ConcurrentDictionary<string, BitAiArtifact> _artifacts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, BitAiAgentRun> _runs = new(StringComparer.Ordinal);

    /// <param name="conversationId">A stable id — provide it to keep a server-side conversation record in sync; a new id is generated otherwise.</param>
    public BitAiConversation(string? conversationId = null)
    {
        // A null id generates a "conv_" prefixed id; an empty string is kept as given.
        ConversationId = conversationId ?? BitAiId.NewConversationId();
        CreatedAt = UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Stable id of this conversation.</summary>
    public string ConversationId { get; }

    /// <summary>Optional title (e.g. set to the first user message, or a model-generated summary title).</summary>
    public string? Title { get; private set; }

    /// <summary>The messages, in order. A snapshot; safe to enumerate while messages are mutated.</summary>
    public IReadOnlyList<BitAiMessage> Messages => _messages;

    /// <summary>All artifacts, by id. Updated as artifact events arrive. Empty until the first artifact streams.</summary>
    public IReadOnlyDictionary<string, BitAiArtifact> Artifacts => _artifacts;

    /// <summary>All runs the protocol assigned, by id. Empty unless the provider ran the Run protocol.</summary>
    public IReadOnlyDictionary<string, BitAiAgentRun> Runs => _runs;

    /// <summary>Free-form, JSON-serializable per-conversation metadata for app needs the stream protocol doesn't model (a tenant id, a custom
    /// timestamp, an editor-mode flag, ...).</summary>
    public Dictionary<string, object> Extensions { get; } = [];

    /// <summary>UTC timestamp the conversation object was created.</summary>
    public DateTimeOffset CreatedAt { get; private set; }

    /// <summary>UTC timestamp of the last change (message added/updated or conversation field updated).</summary>
    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>The last message in the list, or <see langword="null"/> if empty.</summary>
    public BitAiMessage? LastMessage { get { var m = _messages; return m.Length > 0 ? m[^1] : null; } }

    /// <summary>Raised when a message is appended.</summary>
    public event Action<BitAiConversation, BitAiMessage>? MessageAdded;

    /// <summary>Raised when a message is removed.</summary>
    public event Action<BitAiConversation, BitAiMessage>? MessageRemoved;

    /// <summary>Raised when a message's content changes (e.g. a streaming response part is appended).</summary>
    public event Action<BitAiConversation, BitAiMessage>? MessageUpdated;

    /// <summary>
    /// Appends <paramref name="message"/> and wires its change events.
    /// </summary>
    public BitAiMessage AddMessage(BitAiMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Handlers are wired before the message becomes visible, so a change raised right after it
        // appears in Messages still reaches MessageUpdated.
        Attach(message);
        // Copy-on-write append: Messages snapshots taken earlier keep the old array.
        lock (_gate) _messages = [.. _messages, message];
        Touch();
        MessageAdded?.Invoke(this, message);
        return message;
    }

    /// <summary>Convenience: builds a text-containing <see cref="BitAiMessage"/> from a <see cref="BitAiTextPart"/> and <see cref="AddMessage(BitAiMessage)">adds it</see>.</summary>
    public BitAiMessage AddMessage(BitAiRole role, string text)
    {
        var message = new BitAiMessage(role);
        message.AddPart(new BitAiTextPart(text));
        return AddMessage(message);
    }

    /// <summary>Removes the message with <paramref name="messageId"/> (no-op, returns <see langword="false"/>, if absent).</summary>
    public bool RemoveMessage(string messageId)
    {
        // Removal is decided under the lock, while unwiring, pruning and events run after it is
        // released, so handlers never execute while _gate is held.
        BitAiMessage removed;
        BitAiMessage[] current;
        int index;

        lock (_gate)
        {
            current = _messages;
            // Only the first match is removed; with duplicate ids, any later copies stay.
            index = Array.FindIndex(current, m => m.MessageId == messageId);
            if (index < 0) return false;
            removed = current[index];
            _messages = [.. current.AsSpan(0, index), .. current.AsSpan(index + 1)];
        }

        Detach(removed);
        // Artifacts and runs referenced only by the removed message are dropped here, so the
        // registries follow the surviving parts.
        PruneOrphans();
        Touch();
        MessageRemoved?.Invoke(this, removed);
        return true;
    }

    /// <summary>Gets a message by id, or <see langword="null"/> if it isn't in this conversation.</summary>
    public BitAiMessage? FindMessage(string messageId)
    {
        var current = _messages;
        // Scans from the end, so the newest messages are found quickest; with duplicate ids, the
        // last one is returned.
        for (var i = current.Length - 1; i >= 0; i--)
            if (current[i].MessageId == messageId) return current[i];
        return null;
    }

    /// <summary>
    /// Truncates the tail of the conversation starting at the message with <paramref name="messageId"/> (the message itself when
    /// <paramref name="inclusive"/> is <see langword="true"/>, otherwise the messages after it). Raises <see cref="MessageRemoved"/> for
    /// each dropped message and recomputes <see cref="Artifacts"/> / <see cref="Runs"/> so they stay consistent with the surviving
    /// message parts.
    /// </summary>
    /// <returns>The dropped messages, most recent first. Empty when the message isn't found or nothing follows it.</returns>
    public IReadOnlyList<BitAiMessage> TruncateAfter(string messageId, bool inclusive = false)
    {
        List<BitAiMessage> removed;

        lock (_gate)
        {
            var current = _messages;
            var idx = Array.FindIndex(current, m => m.MessageId == messageId);
            if (idx < 0) return [];

            // For example, with five messages and the target at index 2, inclusive keeps indexes
            // 0–1 and drops three, while exclusive keeps 0–2 and drops two.
            var cutIdx = inclusive ? idx : idx + 1;
            // Exclusive truncation of the last message drops nothing, so it returns empty without
            // touching timestamps or raising events.
            if (cutIdx >= current.Length) return [];

            removed = [.. current.AsSpan(cutIdx)];
            _messages = current[..cutIdx];
        }

        // Events fire oldest first, while the returned list is reversed below to be most recent
        // first.
        foreach (var msg in removed)
        {
            Detach(msg);
            MessageRemoved?.Invoke(this, msg);
        }

        // One prune after the whole batch avoids rebuilding the reference sets once per removed
        // message.
        PruneOrphans();
        Touch();

        removed.Reverse();
        return removed;
    }

    /// <summary>Drops <see cref="Artifacts"/> / <see cref="Runs"/> entries no surviving message references.</summary>
    private void PruneOrphans()
    {
        // Reads the snapshot without the lock; a message appended concurrently may reference an
        // entry that is pruned here.
        var current = _messages;

        if (!_artifacts.IsEmpty)
        {
            var referenced = new HashSet<string>(StringComparer.Ordinal);
            foreach (var message in current)
                foreach (var part in message.PartsOf<BitAiArtifactPart>())
                    referenced.Add(part.ArtifactId);

            // Keys are copied to an array first, so entries can be removed while the orphans are
            // being enumerated.
            foreach (var id in _artifacts.Keys.Where(id => !referenced.Contains(id)).ToArray())
                if (_artifacts.TryRemove(id, out var artifact))
                    artifact.Changed -= OnArtifactChanged;
        }

        if (!_runs.IsEmpty)
        {
            var referenced = new HashSet<string>(StringComparer.Ordinal);
            foreach (var message in current)
                if (message.Run is { } run) referenced.Add(run.RunId);

            foreach (var id in _runs.Keys.Where(id => !referenced.Contains(id)).ToArray())
                if (_runs.TryRemove(id, out var run))
                    run.Changed -= OnRunChanged;
        }
    }

    /// <summary>Removes every message (raising <see cref="MessageRemoved"/> for each), plus artifacts/runs.</summary>
    public void Clear()
    {
        BitAiMessage[] drained;
        // The swap happens under the lock so no append is lost between the read and the reset; the
        // events below then report exactly the drained messages.
        lock (_gate) { drained = _messages; _messages = []; }
        foreach (var m in drained) Detach(m);
        foreach (var m in drained) MessageRemoved?.Invoke(this, m);
        foreach (var artifact in _artifacts.Values) artifact.Changed -= OnArtifactChanged;
        foreach (var run in _runs.Values) run.Changed -= OnRunChanged;
        _artifacts.Clear();
        _runs.Clear();
        Touch();
    }

    /// <summary>Sets the title (no-op if unchanged) and bumps <see cref="UpdatedAt"/>.</summary>
    public void SetTitle(string? title)
    {
        // Ordinal string equality; setting an equal title raises nothing and leaves UpdatedAt as
        // it is.
        if (Title == title) return;
        Title = title;
        Touch();
    }

    /// <summary>
    /// Gets the registry entry for <paramref name="artifactId"/>, creating an empty one (kind/title as supplied) when absent.
    /// </summary>
    public BitAiArtifact GetOrAddArtifact(string artifactId, BitAiArtifactKind kind, string title)
    {
        if (_artifacts.TryGetValue(artifactId, out var existing)) return existing;
        var created = new BitAiArtifact(artifactId, kind, title);
        // If another thread added the same id first, its instance is returned and the local one is
        // discarded without being wired, so exactly one instance per id ever gets a handler.
        if (!_artifacts.TryAdd(artifactId, created)) return _artifacts[artifactId];
        created.Changed += OnArtifactChanged;
        Touch();
        return created;
    }

    /// <summary>Finds a registry artifact by id, or <see langword="null"/> if not registered.</summary>
    public BitAiArtifact? FindArtifact(string artifactId) => _artifacts.TryGetValue(artifactId, out var a) ? a : null;

    /// <summary>
    /// Gets the registry entry for <paramref name="runId"/>, creating one when absent.
    /// </summary>
    public BitAiAgentRun GetOrAddRun(string runId)
    {
        if (_runs.TryGetValue(runId, out var existing)) return existing;
        var created = new BitAiAgentRun(runId);
        if (!_runs.TryAdd(runId, created)) return _runs[runId];
        created.Changed += OnRunChanged;
        Touch();
        return created;
    }

    /// <summary>Finds a registry run by id, or <see langword="null"/> if it was not protocol-managed.</summary>
    public BitAiAgentRun? FindRun(string runId) => _runs.TryGetValue(runId, out var r) ? r : null;


    /// <summary>Overwrites <see cref="CreatedAt"/> / <see cref="UpdatedAt"/> with provided values — for materializing an
    /// already-persisted conversation that must preserve the persisted timestamps rather than the values from the conversation's constructor.</summary>
    internal void RestoreTimestamps(DateTimeOffset createdAt, DateTimeOffset updatedAt)
    {
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
    }

    /// <summary>Adds an artifact to <see cref="Artifacts"/> and wires its change events.
    /// No-op if an artifact with the same id is already registered.</summary>
    internal void AttachArtifact(BitAiArtifact artifact)
    {
        // The handler is subscribed only when the add succeeds; a duplicate id is not wired a
        // second time, so Touch never fires twice per change.
        if (_artifacts.TryAdd(artifact.ArtifactId, artifact))
            artifact.Changed += OnArtifactChanged;
    }

    /// <summary>
    /// Adds a run to Runs and wires its change events; no-op when a run with the same id is already
    /// registered.
    /// </summary>
    internal void AttachRun(BitAiAgentRun run)
    {
        if (_runs.TryAdd(run.RunId, run))
            run.Changed += OnRunChanged;
    }

    private void Attach(BitAiMessage message)
    {
        message.Changed += OnMessageChanged;
        message.PartChanged += OnMessagePartChanged;
    }
    private void Detach(BitAiMessage message)
    {
        message.Changed -= OnMessageChanged;
        message.PartChanged -= OnMessagePartChanged;
    }

    /// <summary>
    /// Message edits set UpdatedAt but skip Touch, so _version and Changed do not move on streaming
    /// updates.
    /// </summary>
    private void OnMessageChanged(BitAiMessage message) { UpdatedAt = DateTimeOffset.UtcNow; MessageUpdated?.Invoke(this, message); }
    private void OnMessagePartChanged(BitAiMessage message, BitAiMessagePart part) { UpdatedAt = DateTimeOffset.UtcNow; MessageUpdated?.Invoke(this, message); }
    private void OnArtifactChanged(BitAiArtifact artifact) => Touch();
    private void OnRunChanged(BitAiAgentRun run) => Touch();
    private void Touch()
    {
        UpdatedAt = DateTimeOffset.UtcNow;
        Interlocked.Increment(ref _version);
        Changed?.Invoke(this);
    }
}
