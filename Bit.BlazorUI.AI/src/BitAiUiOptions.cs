namespace Bit.BlazorUI;

/// <summary>
/// UI-level Markdown and timestamp policy.
/// </summary>
public sealed record BitAiUiOptions
{
    /// <summary>Default option instance.</summary>
    public static readonly BitAiUiOptions Default = new();

    /// <summary>Markdown extensions enabled for model and reasoning text.</summary>
    public BitAiMarkdownOptions Markdown { get; init; } = BitAiMarkdownOptions.Default;

    /// <summary>Remote and inline image handling.</summary>
    public BitAiImagePolicy Images { get; } = BitAiImagePolicy.Allow;

    /// <summary>UI handoff interval for streamed rendering.</summary>
    public TimeSpan RenderInterval { get; } = BitAiRenderScheduler.DefaultInterval;

    /// <summary>Shows message timestamps. Disabled by default.</summary>
    public bool ShowTimestamps { get; init; }

    /// <summary>Time zone used when timestamps are shown.</summary>
    public TimeZoneInfo? TimeZone { get; init; }

    /// <summary>Displays completion-usage metadata only when it is supplied by a connector.</summary>
    public bool ShowUsage { get; init; }

    /// <summary>Shows the model identifier sent by a connector on each message header.</summary>
    public bool ShowModelName { get; init; }

    /// <summary>Shows Copy and Regenerate actions affordances for rendered messages.</summary>
    public bool ShowMessageActions { get; } = true;

    /// <summary>Shows copy affordances for rendered code blocks.</summary>
    public bool ShowCodeCopy { get; } = true;

    /// <summary>Shows line numbers in rendered code blocks.</summary>
    public bool ShowLineNumbers { get; }

    /// <summary>Starts provider reasoning collapsed by default.</summary>
    public bool CollapseReasoning { get; } = true;

    /// <summary>Starts tool calls collapsed by default.</summary>
    public bool CollapseToolCalls { get; } = true;

    /// <summary>Optional per-tool-call display customization.</summary>
    public Func<BitAiToolCallPart, BitAiToolCallDisplay>? ToolCallDisplay { get; init; }

    /// <summary>Automatically pins to new messages until the user scrolls away from the bottom.</summary>
    public bool AutoScroll { get; } = true;

    /// <summary>Virtualization threshold for message history.</summary>
    public int VirtualizeThreshold { get; } = 60;

    /// <summary>Smooths streamed text.</summary>
    public bool SmoothStreaming { get; } = true;

    /// <summary>Shows a caret in Markdown while a visible stream is active.</summary>
    public bool ShowStreamingCaret { get; } = true;

    /// <summary>Renders citation parts as inline numbered links to Sources.</summary>
    public bool InlineCitations { get; } = true;

    /// <summary>Shows a collapsible Sources panel for grounding citations.</summary>
    public bool ShowSourceList { get; } = true;

    /// <summary>Enter submits the composer.</summary>
    public bool SubmitOnEnter { get; } = true;

    /// <summary>Maximum composer rows before internal scrolling.</summary>
    public int MaxComposerRows { get; } = 12;

    /// <summary>Strings for accessibility labels and controls.</summary>
    public BitAiStrings Strings { get; init; } = BitAiStrings.Default;
}
