namespace Bit.BlazorUI;

/// <summary>
/// Defines the <see cref="BitAiAgentRunView"/> component's classes and styles, one value per element.
/// </summary>
public class BitAiAgentRunViewClassStyles
{
    public string? Root { get; set; }
    public string? Header { get; set; }
    public string? HeaderIcon { get; set; }
    public string? Title { get; set; }
    public BitAiTokenUsageViewClassStyles? Usage { get; set; }
    public BitAiAgentStatusBadgeClassStyles? StatusBadge { get; set; }
    public string? Body { get; set; }
    public string? Goal { get; set; }
    public string? Progress { get; set; }
    public string? Count { get; set; }
    public BitProgressClassStyles? ProgressBar { get; set; }
    public string? Elapsed { get; set; }
    public string? Steps { get; set; }
    public string? StepItem { get; set; }
    public BitAiAgentStepViewClassStyles? Step { get; set; }
    public string? Prompt { get; set; }
    public string? Question { get; set; }
    public BitButtonClassStyles? SuggestionButton { get; set; }
    public string? Answer { get; set; }
    public BitTextFieldClassStyles? AnswerField { get; set; }
    public BitButtonClassStyles? AnswerButton { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Defines the <see cref="BitAiAgentStatusBadge"/> component's classes and styles, one value per element.
/// </summary>
public class BitAiAgentStatusBadgeClassStyles
{
    public string? Root { get; set; }
    public BitTagClassStyles? Tag { get; set; }
}

/// <summary>
/// Defines the <see cref="BitAiAttachmentChip"/> component's classes and styles, one value per element.
/// </summary>
public class BitAiAttachmentChipClassStyles
{
    public string? Root { get; set; }
    public BitTagClassStyles? Tag { get; set; }
    public string? Thumbnail { get; set; }
    public string? Icon { get; set; }
}

/// <summary>
/// Defines the <see cref="BitAiMarkdownView"/> component's classes and styles, one value per element.
/// </summary>
public class BitAiMarkdownViewClassStyles
{
    public string? Root { get; set; }
    public string? Paragraph { get; set; }
    public string? Heading { get; set; }
    public string? List { get; set; }
    public string? ListItem { get; set; }
    public string? Quote { get; set; }
    public string? TableContainer { get; set; }
    public string? Table { get; set; }
    public string? Separator { get; set; }
    public string? InlineCode { get; set; }
    public string? Link { get; set; }
    public string? Image { get; set; }
    public BitActionButtonClassStyles? ImagePlaceholder { get; set; }
    public string? BlockedImage { get; set; }
    public string? Math { get; set; }
    public string? FootnoteReference { get; set; }
    public string? Footnotes { get; set; }
    public string? Caret { get; set; }
}

/// <summary>
/// Defines the <see cref="BitAiReasoningPartView"/> component's classes and styles, one value per element.
/// </summary>
public class BitAiReasoningPartViewClassStyles
{
    public string? Root { get; set; }
    public BitAiCollapsibleClassStyles? Collapsible { get; set; }
    public string? Header { get; set; }
    public string? Icon { get; set; }
    public string? Title { get; set; }
    public BitLoadingClassStyles? Loading { get; set; }
    public string? Body { get; set; }
    public BitAiStreamingMarkdownClassStyles? Markdown { get; set; }
}

/// <summary>
/// Defines the <see cref="BitAiTokenUsageView"/> component's classes and styles, one value per element.
/// </summary>
public class BitAiTokenUsageViewClassStyles
{
    public string? Root { get; set; }
    public string? Tokens { get; set; }
    public string? Cost { get; set; }
    public string? Speed { get; set; }
    public string? Latency { get; set; }
}

/// <summary>
/// Defines the <see cref="BitAiVoiceInput"/> component's classes and styles, one value per element.
/// </summary>
public class BitAiVoiceInputClassStyles
{
    public string? Root { get; set; }
    public string? Listening { get; set; }
    public BitToggleButtonClassStyles? Button { get; set; }
    public string? Countdown { get; set; }
    public string? Error { get; set; }
    public string? LiveRegion { get; set; }
}

/// <summary>
/// Defines the <see cref="BitAiArtifactView"/> component's classes and styles, one value per element.
/// </summary>
public class BitAiArtifactViewClassStyles
{
    public string? Root { get; set; }
    public string? Header { get; set; }
    public string? Icon { get; set; }
    public string? Title { get; set; }
    public BitLoadingClassStyles? Loading { get; set; }
    public BitDropdownClassStyles? VersionDropdown { get; set; }
    public BitAiCopyButtonClassStyles? CopyButton { get; set; }
    public BitButtonClassStyles? DownloadButton { get; set; }
    public BitButtonClassStyles? ExpandButton { get; set; }
    public string? Body { get; set; }
    public string? Content { get; set; }
    public string? Frame { get; set; }
    public string? Image { get; set; }
    public BitActionButtonClassStyles? ImagePlaceholder { get; set; }
    public string? BlockedImage { get; set; }
    public string? Placeholder { get; set; }
    public string? Table { get; set; }
    public string? HeaderCell { get; set; }
    public string? Cell { get; set; }
    public string? Overlay { get; set; }
    public string? Panel { get; set; }
}
