using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>
/// A <b>typed data</b> assistant part: structured data the generating model emits through the data-part channel instead of
/// as prose. In streaming mode the raw JSON accumulates through <see cref="Append"/> and <see cref="Value"/> is a
/// best-effort partial view ("streaming data" — fields fill in as they arrive); <see cref="Complete"/> fixes the
/// final value.
/// </summary>
public sealed class BitAiStructuredDataPart : BitAiMessagePart, IBitAiStreamablePart
{
    private JsonElement? _value;
    private JsonElement? _partial;
    private readonly System.Text.StringBuilder _raw = new(256);
    private readonly object _gate = new();
    private bool _partialStale = true;
    private volatile bool _isStreaming = true;

    /// <summary>Creates a streaming part; <see cref="Append"/> raw JSON deltas, then <see cref="Complete"/>.</summary>
    public BitAiStructuredDataPart(string? schemaName = null, string? partId = null) : base(partId) => SchemaName = schemaName;

    /// <summary>Creates a part already holding a complete <paramref name="value"/> (restore path).</summary>
    public BitAiStructuredDataPart(JsonElement value, string? schemaName = null, string? partId = null) : base(partId)
    {
        SchemaName = schemaName;
        _value = value;
        _isStreaming = false;
        // Keeps RawJson consistent with Value for a part restored complete.
        _raw.Append(value.GetRawText());
    }

    /// <inheritdoc/>
    public override string Kind => "structured-data";

    /// <summary>The schema/pattern name the model was asked to produce, if specified.</summary>
    public string? SchemaName { get; set; }

    /// <inheritdoc/>
    public bool IsStreaming => _isStreaming;

    /// <summary>The raw (possibly still-growing) JSON text.</summary>
    public string RawJson
    {
        get { lock (_gate) return _raw.ToString(); }
    }

    /// <summary>
    /// The data object: the completed value once streaming ends, otherwise a tolerant partial
    /// parse of <see cref="RawJson"/> (<c>null</c> before the first recognizable value).
    /// </summary>
    public JsonElement? Value
    {
        get
        {
            lock (_gate)
            {
                // Once a final value exists it always wins over any partial parse.
                if (_value is not null) return _value;
                // A partial parse is redone only after new deltas, not on every read.
                if (!_partialStale) return _partial;
                _partial = BitAiPartialJson.TryParse(_raw.ToString());
                _partialStale = false;
                return _partial;
            }
        }
    }

    /// <summary>Appends a raw JSON text delta from the model; raises <see cref="BitAiMessagePart.Changed"/>.</summary>
    public void Append(string delta)
    {
        // Null or empty deltas are ignored and raise no event.
        if (string.IsNullOrEmpty(delta)) return;
        lock (_gate)
        {
            _raw.Append(delta);
            _partialStale = true;
        }
        NotifyChanged();
    }

    /// <summary>
    /// Sets the final data value and ends the streaming window; raises <see cref="BitAiMessagePart.Changed"/>.
    /// Without <paramref name="value"/> the accumulated raw JSON is parsed, falling back to the current
    /// <see cref="Value"/> when it does not parse as complete JSON.
    /// </summary>
    public void Complete(JsonElement? value = null)
    {
        lock (_gate)
        {
            // Fallback order: an explicit value, then a strict parse, then a tolerant partial
            // parse. Re-entering Value is fine because the lock is re-entrant. Unlike the
            // generative-UI part, a second call is not a no-op.
            _value = value ?? BitAiPartialJson.TryParseComplete(_raw.ToString()) ?? Value;
            _isStreaming = false;
        }
        NotifyChanged();
    }
}
