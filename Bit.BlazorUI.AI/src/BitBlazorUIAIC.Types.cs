namespace Bit.BlazorUI;

using Microsoft.AspNetCore.Components;

/// <summary>
/// The presentation mode for a streamed tool call.
/// </summary>
public enum BitAiToolCallDisplay
{
    /// <summary>A full activity card showing the tool name and its argument JSON.</summary>
    Card,

    /// <summary>A single compact "Using 'tool'…" status line.</summary>
    Status,

    /// <summary>Nothing — the tool call is never shown.</summary>
    Hidden
}

/// <summary>
/// Why an attachment was rejected.
/// </summary>
public enum BitAiAttachmentRejectionReason
{
    /// <summary>The file exceeds the configured size limit.</summary>
    TooLarge,

    /// <summary>The file's content type is not in the allow-list.</summary>
    TypeNotAllowed,

    /// <summary>The file could not be read from the browser.</summary>
    ReadFailed,

    /// <summary>Adding it would exceed the maximum attachment count.</summary>
    TooMany
}

/// <summary>
/// Where speech input is transcribed.
/// </summary>
public enum BitAiDictationMode
{
    /// <summary>Let the framework choose the best transcriber.</summary>
    Auto,

    /// <summary>The browser's live recognition (the Web Speech API).</summary>
    Browser,

    /// <summary>Record the microphone and transcribe it on the server.</summary>
    Recording
}

/// <summary>
/// Names what failed when binding a generative UI component's props.
/// </summary>
public enum BitAiGenerativeBindErrorKind
{
    /// <summary>The props were not readable as a JSON object.</summary>
    Unreadable,

    /// <summary>A required parameter was absent.</summary>
    Missing
}

/// <summary>
/// The moderation decision the image policy returns for a source.
/// </summary>
public enum BitAiImageDecision
{
    /// <summary>Load the image normally.</summary>
    Show,

    /// <summary>Hold it for an explicit load.</summary>
    AskFirst,

    /// <summary>Never load it and show nothing.</summary>
    Hide
}

/// <summary>
/// How assistant-content images load.
/// </summary>
public enum BitAiImageMode
{
    /// <summary>Show every image automatically.</summary>
    Allow,

    /// <summary>Show images only from listed hosts; ask before loading any other.</summary>
    AllowListedHosts,

    /// <summary>Never show images, not even those from listed hosts.</summary>
    Block,

    /// <summary>Show no image until the user clicks to load it.</summary>
    ClickToLoad
}

/// <summary>
/// The horizontal alignment of a Markdig pipe-table column, mirroring HTML's
/// <c>style="text-align:…"</c>.
/// </summary>
public enum BitAiColumnAlignment
{
    /// <summary>No alignment specified.</summary>
    None,

    /// <summary>Left-aligned (<c>text-align:left</c>).</summary>
    Left,

    /// <summary>Centered (<c>text-align:center</c>).</summary>
    Center,

    /// <summary>Right-aligned (<c>text-align:right</c>).</summary>
    Right
}

/// <summary>
/// Renders a citation chip for a part.
/// </summary>
public delegate RenderFragment BitAiCitationRenderer(BitAiCitationContext context);

/// <summary>
/// Renders a code block.
/// </summary>
public delegate RenderFragment BitAiCodeBlockRenderer(BitAiCodeBlockContext context);

/// <summary>
/// Renders an extracted math block.
/// </summary>
public delegate RenderFragment BitAiMathRenderer(BitAiMathContext context);

/// <summary>
/// Renders one artifact.
/// </summary>
public delegate RenderFragment BitAiArtifactRenderer(BitAiArtifactContext context);

/// <summary>
/// Renders one block of a part's structured data.
/// </summary>
public delegate RenderFragment BitAiStructuredDataRenderer(BitAiStructuredDataContext context);

/// <summary>
/// Renders one block of an assistant turn's ordered parts sequence.
/// </summary>
public delegate RenderFragment BitAiMessagePartRenderer(BitAiMessagePartContext context);

/// <summary>
/// Renders the streamed-tool-call indicator for the streamed call.
/// </summary>
public delegate RenderFragment BitAiToolCallRenderer(BitAiToolCallContext context);
