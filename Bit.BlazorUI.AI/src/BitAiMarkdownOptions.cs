namespace Bit.BlazorUI;

/// <summary>
/// Immutable configuration for markdown parsing behavior.
/// Defaults are chosen for AI streaming: tables/strikethrough/lists/autolinks on,
/// raw HTML preservation off (for security), hide dangling delimiters on.
/// </summary>
public sealed record BitAiMarkdownOptions
{
    /// <summary>
    /// Enable GFM-style tables parsing ("| col |\n|---|"). Default: true.
    /// </summary>
    public bool Tables { get; init; } = true;

    /// <summary>
    /// Enable GFM-style strikethrough ("~~text~~"). Default: true.
    /// </summary>
    public bool Strikethrough { get; init; } = true;

    /// <summary>
    /// Enable task lists ("- [ ] task" or "- [x] task"). Default: true.
    /// </summary>
    public bool TaskLists { get; init; } = true;

    /// <summary>
    /// Enable inline autolinks with angle brackets ("&lt;https://example.com&gt;")
    /// and bare URL detection. Default: true.
    /// </summary>
    public bool AutoLinks { get; init; } = true;

    /// <summary>
    /// Enable inline math ("$x = y$") and display math ("$$\n expr \n$$"). Default: true.
    /// </summary>
    public bool Math { get; init; } = true;

    /// <summary>
    /// Enable inline citation markers ("[^1]") and bibliography lines ("[^1]: ..."). Default: true.
    /// </summary>
    public bool CitationMarkers { get; init; } = true;

    /// <summary>
    /// Allow raw HTML constructs ("&lt;div&gt;...&lt;/div&gt;", "&lt;br&gt;") to round-trip
    /// through the parser as text. Off by default for security/predictability.
    /// </summary>
    public bool AllowRawHtml { get; init; }

    /// <summary>
    /// Auto-generate IDs for headings ("## Title" → [title-id]). Default: true.
    /// </summary>
    public bool HeadingIds { get; init; } = true;

    /// <summary>
    /// When true, dangling delimiters produce partial output instead of showing
    /// raw asterisks. Default: true (better for streaming).
    /// </summary>
    public bool HideDanglingDelimiters { get; init; } = true;

    /// <summary>
    /// Maximum nesting depth for effectively unbounded constructs (defaults to 32).
    /// </summary>
    public int MaxNestingDepth { get; init; } = 32;

    /// <summary>
    /// Treat every newline that ends up between lines as HardBreak? Default: false.
    /// </summary>
    public bool SoftBreaksAsHardBreaks { get; init; }

    /// <summary>
    /// Enable footnote references ("[^label]") and definitions ("[^label]: ..."). Default: true.
    /// </summary>
    public bool Footnotes { get; init; } = true;

    /// <summary>
    /// Every property is init-only with an initializer, so this instance holds the
    /// defaults; for example Math is true, AllowRawHtml is false and MaxNestingDepth is 32.
    /// Because the type is a record, these instances compare equal by value.
    /// </summary>
    public static readonly BitAiMarkdownOptions Default = new();
}
