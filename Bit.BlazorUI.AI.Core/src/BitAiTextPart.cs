namespace Bit.BlazorUI;

/// <summary>
/// A plain-text content part, streamed out character-by-character as the backend produces deltas.
/// The accumulated buffer is exposed via <see cref="Text"/>; <see cref="Append(string)"/> appends a delta and raises
/// <see cref="BitAiMessagePart.Changed"/>, and <see cref="Complete"/> marks the part as finished once the stream
/// for it ends.
///
/// <para>The part is a thread-safe, append-only stream of text deltas so that long-running generations are cheap to
/// accumulate (StringBuilder is amortized O(1) per append vs. O(n²) string concatenation) and so that consumers get a
/// per-delta change notification for fine-grained UI updates.</para>
/// </summary>
public class BitAiTextPart : BitAiMessagePart, IBitAiTextualPart, IBitAiStreamablePart
{
    private readonly System.Text.StringBuilder _builder;
    private volatile string? _cachedText;
    private readonly object _gate = new();
    private volatile int _length;
    private volatile bool _isStreaming;

    /// <summary>Creates an empty text part. It starts out streaming (see <see cref="IsStreaming"/>).</summary>
    public BitAiTextPart() : this(null, null) { }

    /// <summary>Creates a complete text part containing <paramref name="text"/>.</summary>
    public BitAiTextPart(string text) : this(text ?? throw new ArgumentNullException(nameof(text)), null) { }

    /// <summary>Creates a text part with optional initial <paramref name="text"/> and id. A non-null <paramref name="text"/> starts complete.</summary>
    public BitAiTextPart(string? text, string? partId) : base(partId)
    {
        _builder = new System.Text.StringBuilder(text ?? string.Empty, 256);
        _cachedText = text;
        _length = _builder.Length;
        // Null text means the part is streaming. Any text, including an empty string, starts the
        // part complete.
        _isStreaming = text is null;
    }

    /// <inheritdoc/>
    public override string Kind => "text";

    /// <summary>Concatenates all text deltas committed so far; cached after the first read and refreshed on each delta/clear.</summary>
    public string Text
    {
        get
        {
            // Fast path: most UIs read this repeatedly without intervening deltas (the consumer only re-renders on
            // Changed). Caching avoids a full-buffer ToString on every read during streaming generations; the
            // cache is invalidated on every delta and cleared/set paths below.
            var cached = _cachedText;
            // A lock-free read of the volatile cache. When it is null, the text is rebuilt once
            // under the lock.
            if (cached is not null) return cached;

            lock (_gate)
            {
                return _cachedText ??= _builder.ToString();
            }
        }
    }

    /// <summary>
    /// True while text is still streaming in. True for parts created without text; turns false after
    /// <see cref="Complete"/> is called (typically when the stream that produced this part ends).
    /// </summary>
    public bool IsStreaming => _isStreaming;

    /// <summary>
    /// True when this message part contains no text. This is cheaper than evaluating <see cref="Text"/> and checking
    /// for zero length because it uses the cached committed accumulator length.
    /// </summary>
    public bool IsEmpty => _length == 0;

    /// <summary>Appends a text <paramref name="delta"/> and raises <see cref="BitAiMessagePart.Changed"/>.</summary>
    public void Append(string delta)
    {
        if (string.IsNullOrEmpty(delta)) return;
        lock (_gate)
        {
            _builder.Append(delta);
            // The length is published under the lock so IsEmpty can read it without locking.
            _length = _builder.Length;
            // The cache is cleared with the append so no reader returns stale text.
            _cachedText = null;
        }

        NotifyChanged();
    }

    /// <summary>Replaces the accumulated text with <paramref name="text"/> (used by non-streaming restore); raises <see cref="BitAiMessagePart.Changed"/>.</summary>
    public void SetText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        lock (_gate)
        {
            _builder.Clear();
            _builder.Append(text);
            _length = _builder.Length;
            _cachedText = text; // Set the cache to the restored text -- cheaper than rebuilding it later.
        }
        NotifyChanged();
    }

    /// <summary>
    /// Marks the part as fully written and calls <see cref="OnCompleted"/> (which <see cref="BitAiReasoningPart"/>
    /// uses to stamp its completion time). No-op if already complete.
    /// </summary>
    public void Complete()
    {
        lock (_gate)
        {
            if (!_isStreaming) return;
            // The flag flips under the lock, so only one caller proceeds to OnCompleted and the
            // notification.
            _isStreaming = false;
        }
        // Runs outside the lock, before NotifyChanged, so subscribers see the derived state
        // already stamped.
        OnCompleted();
        NotifyChanged();
    }

    /// <summary>Override hook invoked just after <see cref="IsStreaming"/> flips false, so derived classes can stamp completion state.</summary>
    protected virtual void OnCompleted()
    {
        // Intentionally empty: derived classes can stamp completion state without changing the shared streaming state.
    }

    /// <inheritdoc/>
    public override string ToString() => Text;
}
