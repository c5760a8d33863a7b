using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>
/// A <b>generative-UI</b> assistant part: a component the generating model selects and parameterizes, which the consumer's
/// rendering layer resolves to live UI when displayed. In streaming mode the props JSON accumulates through
/// <see cref="AppendProps"/> (the component mounts immediately with <see cref="Props"/> still null) and <see cref="Complete"/>
/// fixes the final value.
/// </summary>
public sealed class BitAiGenerativeUiPart : BitAiMessagePart, IBitAiStreamablePart
{
    private JsonElement? _props;
    private JsonElement? _partial;
    private readonly System.Text.StringBuilder _raw = new(256);
    private readonly object _gate = new();
    private bool _partialStale = true;
    private volatile bool _isStreaming = true;

    /// <summary>Creates a streaming generative-UI part for the registry entry <paramref name="componentName"/>.</summary>
    public BitAiGenerativeUiPart(string componentName, string? partId = null) : base(partId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(componentName);
        ComponentName = componentName;
    }

    /// <inheritdoc/>
    public override string Kind => "generative-ui";

    /// <summary>The registry name of the component to render.</summary>
    public string ComponentName { get; }

    /// <inheritdoc/>
    public bool IsStreaming => _isStreaming;

    /// <summary>
    /// The component props: the complete parameter object once streaming ends, otherwise a tolerant partial parse of the
    /// raw JSON accumulated so far (<c>null</c> before the first recognizable value arrives).
    /// </summary>
    public JsonElement? Props
    {
        get
        {
            lock (_gate)
            {
                // Props that are already set win over the raw buffer.
                if (_props is not null) return _props;
                if (!_partialStale) return _partial;
                _partial = BitAiPartialJson.TryParse(_raw.ToString());
                _partialStale = false;
                return _partial;
            }
        }
    }

    /// <summary>Appends a raw JSON text delta (model-streamed props); raises <see cref="BitAiMessagePart.Changed"/>.</summary>
    public void AppendProps(string delta)
    {
        if (string.IsNullOrEmpty(delta)) return;
        lock (_gate)
        {
            _raw.Append(delta);
            _partialStale = true;
        }
        NotifyChanged();
    }

    /// <summary>Sets complete props at once (non-streaming generation); raises <see cref="BitAiMessagePart.Changed"/>.</summary>
    public void SetProps(JsonElement props)
    {
        lock (_gate)
        {
            _props = props;
            _raw.Clear();
            _raw.Append(props.GetRawText());
            // The raw buffer is replaced so RawJson mirrors the props; _props takes precedence on
            // reads anyway.
            _partialStale = true;
        }
        NotifyChanged();
    }

    /// <summary>
    /// Ends the streaming window and raises <see cref="BitAiMessagePart.Changed"/>. Props already set are kept;
    /// otherwise the accumulated raw JSON is parsed, falling back to its partial parse. A second call is a no-op.
    /// </summary>
    public void Complete()
    {
        lock (_gate)
        {
            // A second Complete returns early and raises no notification.
            if (!_isStreaming) return;
            // Props set through SetProps are kept. Otherwise a strict parse is tried, then the
            // tolerant partial parse.
            _props ??= BitAiPartialJson.TryParseComplete(_raw.ToString()) ?? Props;
            _isStreaming = false;
        }
        NotifyChanged();
    }
}
