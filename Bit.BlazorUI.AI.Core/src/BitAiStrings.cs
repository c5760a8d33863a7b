using System.Globalization;

namespace Bit.BlazorUI;

/// <summary>
/// Text the AI primitives display.
/// </summary>
/// <remarks>
/// The primitives ship in English. To present them in any other language, derive from this class,
/// translate the strings, and register the derivative as the service implementing
/// <see cref="BitAiStrings"/>.
/// </remarks>
public class BitAiStrings
{
    /// <summary>
    /// The instance until an application registers its own.
    /// </summary>
    public static BitAiStrings Default { get; } = new();

    public virtual string AnswerPlaceholder => "Type your answer...";
    public virtual string Answer => "Answer";
    public virtual string ToolCalls => "Tool calls";
    public virtual string Elapsed => "Elapsed";

    public virtual string PromptPlaceholder => "Send a message...";
    public virtual string Send => "Send";
    public virtual string Stop => "Stop";

    public virtual string Regenerate => "Regenerate";
    public virtual string Retry => "Try again";
    public virtual string Copy => "Copy";
    public virtual string Copied => "Copied";
    public virtual string Edit => "Edit";
    public virtual string Save => "Save";
    public virtual string Cancel => "Cancel";

    public virtual string GoodResponse => "Good response";
    public virtual string BadResponse => "Bad response";

    public virtual string FollowUps => "Suggested follow-ups";

    public virtual string ScrollToLatest => "Scroll to latest";

    public virtual string Thinking => "Thinking";
    public virtual string Reasoning => "Reasoning";
    public virtual string ReasonedFor(TimeSpan duration) => "Thought for " + FormatDuration(duration);

    public virtual string Sources => "Sources";

    public virtual string AttachFile => "Attach files";
    public virtual string Remove => "Remove";
    public virtual string DropFiles => "Drop files to attach";

    public virtual string StartDictation => "Dictate";
    public virtual string StopDictation => "Stop dictation";

    // Tool state. Names are passed through, so "get_weather" reads as written.
    public virtual string CallingTool(string tool) => "Calling " + tool;
    public virtual string CalledTool(string tool) => "Used " + tool;
    public virtual string ToolFailed(string tool) => tool + " failed";
    public virtual string ToolCancelled(string tool) => tool + " was cancelled";
    public virtual string ToolRejected(string tool) => tool + " was declined";

    // Approvals. A tool may need the person's approval before it runs.
    public virtual string ApproveTool(string tool) => "Allow " + tool + " to run?";
    public virtual string ToolAwaitingApproval(string tool) => tool + " is waiting for your approval";
    public virtual string Approve => "Allow";
    public virtual string ApproveAlways => "Always allow";
    public virtual string Reject => "Decline";

    public virtual string Arguments => "Arguments";
    public virtual string Result => "Result";

    // Agents.
    public virtual string Plan => "Plan";
    public virtual string WaitingForYou => "Waiting for your answer";

    public virtual string Artifact => "Artifact";
    public virtual string Download => "Download";
    public virtual string Expand => "Expand";
    public virtual string Collapse => "Collapse";
    public virtual string Version => "Version";

    public virtual string EmptyTitle => "How can I help?";
    public virtual string EmptyDescription => "Ask a question to get started.";

    public virtual string SomethingWentWrong => "Something went wrong";
    public virtual string ShowDetails => "Show details";
    public virtual string HideDetails => "Hide details";

    public virtual string Tokens => "tokens";
    /// <summary>
    /// One decimal at most, trimmed when zero: 42.0 reads "42 tok/s", 42.37 reads "42.4 tok/s". The
    /// separator follows the current culture.
    /// </summary>
    public virtual string TokensPerSecond(double rate) => string.Format(CultureInfo.CurrentCulture, "{0:0.#} tok/s", rate);
    public virtual string TimeToFirstToken => "Time to first token";
    public virtual string InputTokens => "Input";
    public virtual string OutputTokens => "Output";
    public virtual string CachedTokens => "Cached";
    public virtual string ReasoningTokens => "Reasoning";

    /// <summary>
    /// One line of a usage breakdown: a label and its token count.
    /// </summary>
    public virtual string UsageLine(string label, long tokens) => string.Format(CultureInfo.CurrentCulture, "{0}: {1:N0}", label, tokens);

    /// <summary>
    /// What a screen reader calls the conversation.
    /// </summary>
    public virtual string Transcript => "Conversation";

    // Content blocks.
    public virtual string Table => "Table";

    /// <summary>
    /// The caption on a block of source code.
    /// </summary>
    /// <remarks>
    /// The file name is used when there is one, otherwise the language, otherwise a generic caption.
    /// </remarks>
    public virtual string CodeBlock(string fileName, string language)
    {
        // A file name wins over the language, so a block named "Program.cs" in C# is captioned
        // "Program.cs", not "C# code". An empty string counts as absent, like null.
        if (string.IsNullOrEmpty(fileName) is false) return fileName;
        if (string.IsNullOrEmpty(language) is false) return $"{language} code";
        return "Code";
    }

    public virtual string JsonRoot => "Root";

    /// <summary>
    /// The key of an element of a JSON array, which has none of its own.
    /// </summary>
    public virtual string JsonArrayItem(int index) => $"[{index}]";

    /// <summary>
    /// What a citation is named.
    /// </summary>
    /// <remarks>
    /// Where there is a number it is kept, so the visible caption survives intact inside the
    /// accessible name.
    /// </remarks>
    public virtual string CitationLabel(int? number, string title)
        => number is { } index
            ? $"Source {index}: {title}"
            : "Source: " + title;

    /// <summary>
    /// What returns from a citation to the sentence it belongs to. A screen reader cannot
    /// announce the smallness of a badge, so the button says what it does.
    /// </summary>
    public virtual string BackToReference(int number) => $"Back to reference {number}";

    /// <summary>
    /// What returns from the <paramref name="ordinal"/>th use of reference
    /// <paramref name="number"/> to its sentence.
    /// </summary>
    /// <remarks>
    /// Only an <paramref name="ordinal"/> greater than one is appended, so the first use keeps
    /// the bare "Back to reference 4".
    /// </remarks>
    public virtual string BackToReference(int number, int ordinal)
        => ordinal > 1 ? BackToReference(number) + "-" + ordinal : BackToReference(number);

    /// <summary>
    /// Which draft of an artifact this is.
    /// </summary>
    public virtual string VersionNumber(int version) => $"{Version} {version}";

    // Agent run statuses.
    public virtual string AgentIdle => "Idle";
    public virtual string AgentPlanning => "Planning";
    public virtual string AgentRunning => "Running";
    public virtual string AgentCompleted => "Done";
    public virtual string AgentFailed => "Failed";
    public virtual string AgentCancelled => "Stopped";

    /// <summary>
    /// Which steps of the plan have been carried out.
    /// </summary>
    public virtual string StepsCompleted(int done, int total) => $"{done} / {total}";

    /// <summary>
    /// The discard arm falls back to "Not started", so a status added to the enum later reads as
    /// pending until it gets its own text here.
    /// </summary>
    public virtual string AgentStepStatus(BitAiAgentStepStatus status) => status switch
    {
        BitAiAgentStepStatus.Pending => "Not started",
        BitAiAgentStepStatus.Running => "In progress",
        BitAiAgentStepStatus.Blocked => "Waiting for you",
        BitAiAgentStepStatus.Completed => "Done",
        BitAiAgentStepStatus.Failed => "Failed",
        BitAiAgentStepStatus.Skipped => "Skipped",
        _ => "Not started",
    };

    public virtual string UploadFailed => "Upload failed";
    public virtual string AttachmentTooLarge(string fileName, long maxSize) => fileName + " is too large. Files can be up to " + FormatBytes(maxSize) + ".";
    public virtual string AttachmentTypeNotAllowed(string fileName) => fileName + " is not a supported file type.";
    public virtual string AttachmentReadFailed(string fileName) => fileName + " could not be read.";
    public virtual string Dismiss => "Dismiss";

    // Reasons a request ends early. They are not errors, and none of them surfaces a transport
    // message, which may name the endpoint or quote a provider.
    public virtual string RequestTimedOut => "The request timed out.";
    public virtual string GenerationStopped => "Generation stopped.";
    public virtual string ToolLoopLimitReached(int roundTrips) => $"Stopped after {roundTrips} tool round trips.";
    public virtual string ToolCallDeclined => "The user declined this tool call.";
    public virtual string ApprovalNotDelivered => "Your decision on this tool call could not be sent.";
    public virtual string RetryIn(TimeSpan wait) => "Try again in " + FormatDuration(wait) + ".";

    public virtual string RenderFailed => "This content could not be rendered";

    // Generative user interface.
    public virtual string RendererFailed(string name) => "The renderer for '" + name + "' failed";
    public virtual string ComponentFailed(string component) => "'" + component + "' could not be rendered";
    public virtual string ComponentNotRegistered(string component) => "No component named '" + component + "' is registered.";
    public virtual string IgnoredProperty(string name) => "Ignored: " + name;
    public virtual string IgnoredPropertyHint => "The component does not declare this property, so it was not passed.";
    public virtual string UnreadableProperty(string name, string type) => "'" + name + "' could not be read as " + type;
    public virtual string MissingProperty(string name, string component) => $"'{name}' is required by '{component}'";

    /// <summary>
    /// Under a second this shows whole milliseconds (0.25 s is "250ms"), under a minute tenths of a
    /// second (12.34 s is "12.3s"), and from a minute on whole minutes and seconds (125 s is "2m
    /// 5s"). Hours fold into minutes, because TotalMinutes is used, so 90 minutes reads "90m 0s".
    /// </summary>
    public virtual string FormatDuration(TimeSpan duration)
        => duration.TotalSeconds < 1
            ? string.Format(CultureInfo.CurrentCulture, "{0:F0}ms", duration.TotalMilliseconds)
            : duration.TotalSeconds < 60
                ? string.Format(CultureInfo.CurrentCulture, "{0:0.#}s", duration.TotalSeconds)
                : string.Format(CultureInfo.CurrentCulture, "{0}m {1}s", (int)duration.TotalMinutes, duration.Seconds);

    /// <summary>
    /// Units step by 1024. Below 1 KiB the exact count is shown, below 1 MiB whole kilobytes (1536
    /// is "2 KB"), and above that one decimal (1,572,864 is "1.5 MB"). Anything of a gibibyte or
    /// more stays in GB, however large.
    /// </summary>
    public virtual string FormatBytes(long bytes)
        => bytes < 1024 * 1024
            ? bytes < 1024
                ? string.Format(CultureInfo.CurrentCulture, "{0} B", bytes)
                : string.Format(CultureInfo.CurrentCulture, "{0:F0} KB", bytes / 1024d)
            : bytes < 1024 * 1024 * 1024
                ? string.Format(CultureInfo.CurrentCulture, "{0:F1} MB", bytes / (1024d * 1024))
                : string.Format(CultureInfo.CurrentCulture, "{0:F1} GB", bytes / (1024d * 1024 * 1024));

    /// <summary>
    /// Units step by 1000 here, unlike FormatBytes: 999 is "999", 1,250 is "1.3k", 2,000,000 is
    /// "2M". A count just under a million rounds up to "1000k" rather than "1M".
    /// </summary>
    public virtual string FormatTokens(long tokens)
        => tokens < 1000
            ? tokens.ToString("N0", CultureInfo.CurrentCulture)
            : tokens < 1000000
                ? string.Format(CultureInfo.CurrentCulture, "{0:0.#}k", tokens / 1000d)
                : string.Format(CultureInfo.CurrentCulture, "{0:0.#}M", tokens / 1000000d);

    /// <summary>
    /// The prompt's character count against its limit.
    /// </summary>
    public virtual string CharacterCount(int used, int max)
        => string.Format(CultureInfo.CurrentCulture, "{0:N0} / {1:N0}", used, max);

    /// <summary>
    /// Exactly one takes the singular. Zero and negative counts take the plural, so -3 reads "-3
    /// characters remaining".
    /// </summary>
    public virtual string CharactersRemaining(int remaining)
        => remaining == 1
            ? "1 character remaining"
            : string.Format(CultureInfo.CurrentCulture, "{0:N0} characters remaining", remaining);

    public virtual string AttachmentTooMany(string fileName, int maxCount)
        => $"{fileName} was not attached. Up to {maxCount} files can be attached at once.";

    public virtual string Commands => "Commands";
    public virtual string Mentions => "Mentions";

    // Speech. The reasons are named rather than quoted, because the raw strings browsers hand
    // back are identifiers, and an identifier is not something a person should hear spoken.
    public virtual string Listening => "Listening";
    public virtual string DictationStopped => "Dictation stopped";

    /// <summary>
    /// Browser error codes with a known reason are replaced by words, and any other code is shown
    /// as it came.
    /// </summary>
    public virtual string DictationFailed(string error)
        => "Dictation failed: " + (DictationErrorReason(error) ?? error);

    /// <summary>
    /// These keys are the exact codes the speech layer reports. Renaming one makes that error fall
    /// through to null, and the raw code is then shown instead.
    /// </summary>
    public virtual string? DictationErrorReason(string error)
        => error switch
        {
            "not-allowed" => "microphone access was denied",
            "service-not-allowed" => "speech recognition is not allowed",
            "audio-capture" => "no microphone was found",
            "no-speech" => "no speech was heard",
            "aborted" => "speech recognition was interrupted",
            "network" => "speech recognition is unreachable",
            "language-not-supported" => "the language is not supported",
            "bad-grammar" => "speech recognition could not be set up",
            "unknown" => "something went wrong",
            "recording-failed" => "the recording failed",
            "too-large" => "the recording is too large",
            "transcription-failed" => "the recording could not be transcribed",
            _ => null,
        };

    /// <summary>
    /// The time remaining when the limit is stated up front, as work begins.
    /// </summary>
    public virtual string RecordingStarted(TimeSpan remaining) => "Recording, " + RecordingDuration(remaining) + " left";

    /// <summary>
    /// The time remaining as it counts down, in the words a screen reader may read it in.
    /// </summary>
    /// <remarks>
    /// What is shown to a sighted person is <see cref="RecordingCountdown"/>. What is shown is not
    /// what is announced, because a display is rewritten once a second and a screen reader given
    /// that would give up on the sentence it is reading and start another.
    /// </remarks>
    public virtual string RecordingTimeLeft(TimeSpan remaining) => RecordingDuration(remaining) + " left";

    /// <summary>
    /// The time remaining, for the indicator.
    /// </summary>
    /// <remarks>
    /// Seconds are rounded up, so the countdown reaches 0:00 only when no time is left, and two
    /// minutes reads as 2:00 rather than 1:60.
    /// </remarks>
    public virtual string RecordingCountdown(TimeSpan remaining)
    {
        // Negative time clamps to 0:00. Rounding up means 59.1 s shows "1:00" and 0.2 s shows
        // "0:01".
        var seconds = (int)Math.Ceiling(Math.Max(0, remaining.TotalSeconds));
        return (seconds / 60) + ":" + (seconds % 60).ToString("00", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// A length of time, said in minutes and seconds.
    /// </summary>
    /// <remarks>
    /// Rounded up, like the countdown beside it.
    /// </remarks>
    public virtual string RecordingDuration(TimeSpan duration)
    {
        // Rounds up the same way as RecordingCountdown so that what is shown and what is announced
        // agree: 61.2 s becomes 62 s, read as "1 minute 2 seconds".
        var seconds = (int)Math.Ceiling(Math.Max(0, duration.TotalSeconds));
        var minutes = seconds / 60;
        var rest = seconds % 60;

        var time = minutes == 1 ? "1 minute" : $"{minutes:N0} minutes";
        var second = rest == 1 ? "1 second" : $"{rest} seconds";

        // Zero parts are dropped: 45 s reads "45 seconds" and 120 s reads "2 minutes". Exactly
        // zero reads "0 seconds".
        return minutes is 0 ? second : rest is 0 ? time : time + " " + second;
    }

    public virtual string Transcribing => "Transcribing";
    public virtual string ReadAloud => "Read aloud";
    public virtual string StopReadingAloud => "Stop reading aloud";

    /// <summary>
    /// Only "playback-failed" has its own text. Every other code collapses into one generic
    /// sentence, so no raw code is ever spoken.
    /// </summary>
    public virtual string ReadAloudFailed(string error)
        => error is "playback-failed"
            ? "The speech could not be played"
            : "The reply could not be read aloud";

    public virtual string LoadImage(string description) => "Load image: " + description;
}
