namespace Bit.BlazorUI;

/// <summary>
/// The <em>unified</em> options object for <see cref="BitAiChatSession"/> — a <c>with</c>-expression friendly
/// <see langword="record"/> that every <see cref="BitAiChatProvider"/> transport shares: <see cref="RequestOptions"/>
/// (model / sampling / reasoning / tools / provider extensions), client-side tool execution, the text pacing behaviour, the default timeout, and so on.
/// </summary>
public sealed record BitAiChatSessionOptions {
    /// <summary>
    /// The model / sampling / reasoning / tools / provider-extensions options (<see cref="BitAiRequestOptions"/>) forwarded to the
    /// <see cref="BitAiChatProvider"/> on every turn.
    /// </summary>
    public BitAiRequestOptions? RequestOptions { get; init; }

    /// <summary>
    /// When <see langword="true"/>, eligible client-side tool-call parts returned by the model are executed by the session and the model is
    /// called back — up to <see cref="MaxToolRoundtrips"/> roundtrips per executed user turn — until the model stops requesting tool calls
    /// (default <see langword="true"/>). When <see langword="false"/>, tool-call parts stay <see cref="BitAiToolCallState.InputAvailable"/>
    /// and the consumer supplies a <see cref="BitAiMessageResponse"/> manually.
    /// </summary>
    public bool ExecuteTools { get; init; } = true;

    /// <summary>Caps the number of automatic client-tool callback roundtrips for one executed user turn; default 10.</summary>
    public int MaxToolRoundtrips { get; } = 10;

    /// <summary>
    /// Fixed at construction with no setter, so every session built from these options uses the
    /// stream processor's default hold time; a with-expression cannot change it.
    /// </summary>
    private readonly TimeSpan _toolResultHoldTime = BitAiConversationStreamProcessor.DefaultToolResultHoldTime;

    /// <summary>
    /// The assistant-only grace period before a provider-initiated run is force-ended while client-side tools have completed and no final
    /// assistant content has arrived (default <see cref="BitAiConversationStreamProcessor.DefaultToolResultHoldTime"/>).
    /// </summary>
    public TimeSpan ToolResultHoldTime {
        get => _toolResultHoldTime;
    }

    private readonly BitAiTextPacingOptions _pacing = BitAiTextPacingOptions.Default;

    /// <summary>
    /// The client-side text-pacing behaviour threaded into the consumer stream processors. The
    /// <see cref="BitAiTextPacingOptions.Default">default</see> preset appends every delta to the part's text as it arrives.
    /// Assigned values are validated. This is distinct from <see cref="RequestOptions"/><c>.StreamingMode</c>, which switches the
    /// <em>transport</em> between streaming responses and a single non-streamed response.
    /// </summary>
    public BitAiTextPacingOptions Pacing {
        get => _pacing;
        // Validation runs before the field is written, so a value that fails Validate leaves the
        // previous preset in place. A null value skips validation and is stored, and Pacing then
        // returns null.
        init {
            value?.Validate();
            _pacing = value!;
        }
    }

    /// <summary>The maximum time to wait for the provider to respond to a single turn. <see langword="null"/> = no timeout (default).</summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>When <see langword="true"/> (default) and the conversation has no title yet, the first user message seeds the title.</summary>
    public bool AutoTitle { get; init; } = true;

    /// <summary>When <see langword="true"/> (default), submitting while a turn is already running <em>cancels</em> that turn and sends the
    /// new one immediately, instead of being discarded with a status message.</summary>
    public bool InterruptOnSubmit { get; init; } = true;

    /// <summary>
    /// When <see langword="true"/> (default), the session <b>catches</b> transport exceptions thrown by <see cref="BitAiChatProvider.RunAsync"/> —
    /// an unexpected failure mid-stream (network drop, provider error) — and surfaces them as an error status on the running message, ending it
    /// <see cref="BitAiMessageStatus.Failed"/>. Set <see langword="false"/> to let such exceptions propagate untouched.
    /// </summary>
    public bool CatchTransportExceptions { get; init; } = true;

    /// <summary>Localized strings (<see cref="BitAiStrings"/>) shared by every sub-component. Starts as <see cref="BitAiStrings.Default"/>;
    /// assign a custom instance (e.g. from a resource file) for localization.</summary>
    public BitAiStrings Strings { get; init; } = BitAiStrings.Default;
}
