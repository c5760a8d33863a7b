namespace Bit.BlazorUI;
using System.Text.Json;

/// <summary>
/// What an <see cref="IBitAiTool" /> can find out about the run it is part of: which
/// conversation, which message, and the services the application made available.
/// <br />
/// Tools receive no DI container of their own; <see cref="Services" /> is the channel that keeps
/// them from depending on any framework's service locator.
/// </summary>
public sealed class BitAiToolInvocation
{
    readonly string toolCallId;
    readonly string toolName;
    readonly JsonElement arguments;
    readonly string? conversationId;
    readonly string? messageId;
    readonly IServiceProvider? services;
    /// <summary>
    /// The default keeps progress non-null, so a tool can report without a null check. Setting
    /// Progress through init replaces it.
    /// </summary>
    readonly IProgress<BitAiToolProgress> progress = NullProgress.Instance;

    /// <summary>
    /// Creates an invocation the model requested.
    /// </summary>
    /// <param name="toolCallId">The id the model assigned to this call.</param>
    /// <param name="toolName">The tool being invoked.</param>
    /// <param name="arguments">The argument object the model produced, as JSON.</param>
    public BitAiToolInvocation(string toolCallId, string toolName, JsonElement arguments)
    {
        // Both values are required: null, empty or whitespace-only input throws before any field
        // is assigned.
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId);
        ArgumentException.ThrowIfNullOrWhiteSpace(toolName);
        this.toolCallId = toolCallId;
        this.toolName = toolName;
        // JsonElement is a struct and is accepted as given, so a default element of kind Undefined
        // passes through.
        this.arguments = arguments;
    }

    /// <summary>
    /// The conversation this invocation belongs to, when the caller supplied one.
    /// </summary>
    public string? ConversationId { init => this.conversationId = value; }

    /// <summary>
    /// The message the call happens under, when the caller supplied one.
    /// </summary>
    public string? MessageId { init => this.messageId = value; }

    /// <summary>
    /// The set of services the application made available to the run.
    /// </summary>
    public IServiceProvider? Services { init => this.services = value; }

    /// <summary>
    /// Where progress lands. The default silently discards, so its use is optional.
    /// </summary>
    public IProgress<BitAiToolProgress> Progress { init => this.progress = value; }

    /// <summary>
    /// One shared no-op sink. Report ignores its value, so discarded progress allocates nothing per
    /// invocation.
    /// </summary>
    sealed class NullProgress : IProgress<BitAiToolProgress>
    {
        public static readonly NullProgress Instance = new NullProgress();

        public void Report(BitAiToolProgress value) { }
    }
};

/// <summary>
/// How far a tool has got. <see cref="Fraction" /> is null while the total is unknowable; a
/// non-null value must be in the closed interval [0, 1].
/// </summary>
public readonly record struct BitAiToolProgress(double? Fraction, string? Message = null);

/// <summary>
/// What a tool returned: either a JSON value the model can use next, or an error it should see.
/// </summary>
public sealed record BitAiToolOutcome
{
    /// <summary>
    /// The private constructor means IsSuccess, Value and Error are set only by Success, FromText
    /// and Failure. A success therefore carries Value and no Error, and a failure carries Error and
    /// no Value.
    /// </summary>
    BitAiToolOutcome() { }

    /// <summary>
    /// Whether the tool succeeded.
    /// </summary>
    public bool IsSuccess { get; private init; }

    /// <summary>
    /// The result the model receives, as JSON.
    /// </summary>
    public JsonElement? Value { get; private init; }

    /// <summary>
    /// A plain-text rendering for UIs and logs that have no use for the JSON form.
    /// </summary>
    public string? Text { get; init; }

    /// <summary>
    /// Why the tool failed, when it did.
    /// </summary>
    public BitAiError? Error { get; private init; }

    /// <summary>
    /// Sources the tool read, so the UI can show them as citations. Tools that produce no
    /// citations leave this null.
    /// </summary>
    public IReadOnlyList<BitAiCitation>? Citations { get; init; }

    /// <summary>
    /// How long the tool ran.
    /// </summary>
    public TimeSpan? Duration { get; init; }

    /// <summary>
    /// Presentation-independent details. Keep JSON-native values in it, so every sink can persist
    /// the outcome without a conversion.
    /// </summary>
    public IReadOnlyDictionary<string, object>? Metadata { get; init; }

    /// <summary>
    /// The tool succeeded and produced <paramref name="value" />.
    /// </summary>
    /// <param name="value">The result the model receives, as JSON.</param>
    /// <param name="text">A plain-text rendering for UIs and logs that have no use for the JSON form.</param>
    public static BitAiToolOutcome Success(JsonElement value, string? text = null) =>
        new BitAiToolOutcome { IsSuccess = true, Value = value, Text = text };

    /// <summary>
    /// The tool succeeded and produced <paramref name="text" />. The JSON form is the string
    /// itself, which is what a tool that has nothing structured to report should return.
    /// </summary>
    public static BitAiToolOutcome FromText(string text) =>
        new BitAiToolOutcome
        {
            IsSuccess = true,
            Text = text,
            Value = JsonSerializer.SerializeToElement(text, BitAiJsonContext.Default.String)
        };

    /// <summary>
    /// The tool failed with <paramref name="error" />.
    /// </summary>
    public static BitAiToolOutcome Failure(BitAiError error)
    {
        // A failure without an error is rejected, so a failed outcome always has Error set.
        ArgumentNullException.ThrowIfNull(error);
        return new BitAiToolOutcome { IsSuccess = false, Error = error };
    }
};
