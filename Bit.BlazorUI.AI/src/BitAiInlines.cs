namespace Bit.BlazorUI;

/// <summary>
/// Plain text content.
/// </summary>
public sealed class BitAiTextInline : BitAiMarkdownInline
{
    /// <summary>
    /// The text is stored as given with no null check, so a null argument leaves Text null and
    /// ToString returns null.
    /// </summary>
    public BitAiTextInline(string text) => Text = text;

    /// <summary>
    /// Holds the mutable accumulator during inline tokenizing.
    /// </summary>
    public string Text { get; internal set; }

    /// <summary>
    /// Returning Text means the node prints as its bare content, without any markup around it.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>
/// Emphasized content: <c>*em*</c>/<c>_em_</c> or <c>**strong**</c>/<c>__strong__</c>.
/// </summary>
public sealed class BitAiEmphasisInline : BitAiMarkdownInline
{
    /// <summary>
    /// The child list starts empty and the getter has no setter, so children are added to this same
    /// list and never replaced.
    /// </summary>
    public BitAiEmphasisInline(bool isStrong)
    {
        IsStrong = isStrong;
        Inlines = new();
    }

    /// <summary>
    /// True for <c>**strong**</c> / <c>__strong__</c>; false for <c>*em*</c> / <c>_em_</c>.
    /// </summary>
    public bool IsStrong { get; }

    public List<BitAiMarkdownInline> Inlines { get; }
}

/// <summary>
/// Strikethrough content: <c>~~text~~</c> (GFM extension).
/// </summary>
public sealed class BitAiStrikethroughInline : BitAiMarkdownInline
{
    /// <summary>
    /// The list is built at construction, so Inlines is never null even when the strikethrough has
    /// no content.
    /// </summary>
    public List<BitAiMarkdownInline> Inlines { get; } = new();
}

/// <summary>
/// Inline code: <c>`code`</c>. Content is raw (no inline-markdown parsing).
/// </summary>
public sealed class BitAiCodeInline : BitAiMarkdownInline
{
    /// <summary>
    /// The code is kept exactly as given, spaces and backticks included, because nothing inside
    /// inline code is parsed.
    /// </summary>
    public BitAiCodeInline(string code) => Code = code;

    public string Code { get; }
}

/// <summary>
/// A hyperlink. Both reference-style and inline-style links normalize to this type.
/// </summary>
public sealed class BitAiLinkInline : BitAiMarkdownInline
{
    /// <summary>
    /// A null title means there is no title; the link text goes into Inlines, which starts empty.
    /// </summary>
    public BitAiLinkInline(string url, string? title = null)
    {
        Url = url;
        Title = title;
        Inlines = new();
    }

    public string Url { get; }

    public string? Title { get; }

    public List<BitAiMarkdownInline> Inlines { get; }

    /// <summary>
    /// True when this link came from autolink syntax (<c>&lt;url&gt;</c> or bare URL).
    /// </summary>
    public bool IsAutoLink { get; internal set; }
}

/// <summary>
/// An image. Both reference-style and inline-style images normalize to this type.
/// </summary>
public sealed class BitAiImageInline : BitAiMarkdownInline
{
    /// <summary>
    /// The alt text is a plain string, not a list of inlines, so any markup in it is already
    /// flattened.
    /// </summary>
    public BitAiImageInline(string url, string alt, string? title = null)
    {
        Url = url;
        Alt = alt;
        Title = title;
    }

    public string Url { get; }

    public string Alt { get; }

    public string? Title { get; }
}

/// <summary>
/// A line break. Hard breaks come from two-spaces-at-end-of-line or backslash-at-end-of-line;
/// soft breaks come from newlines inside a paragraph.
/// </summary>
public sealed class BitAiLineBreakInline : BitAiMarkdownInline
{
    /// <summary>
    /// A hard break and a soft break share this type and differ only by the flag.
    /// </summary>
    public BitAiLineBreakInline(bool isHard) => IsHard = isHard;

    public bool IsHard { get; }
}

/// <summary>
/// A math expression: <c>$expr$</c> or <c>$$expr$$</c>. The expression inside is stored raw.
/// </summary>
public sealed class BitAiMathInline : BitAiMarkdownInline
{
    /// <summary>
    /// The expression is kept without its dollar delimiters and is not parsed as markdown.
    /// </summary>
    public BitAiMathInline(string expression) => Expression = expression;

    public string Expression { get; }
}

/// <summary>
/// A numbered citation marker: <c>[^1]</c> or <c>[^fooN]</c> when citation markers are enabled.
/// </summary>
public sealed class BitAiCitationMarkerInline : BitAiMarkdownInline
{
    /// <summary>
    /// The id is only set by the constructor and this class never reads it.
    /// </summary>
    private readonly string? _citationId;

    public BitAiCitationMarkerInline(int number, string? citationId = null)
    {
        Number = number;
        _citationId = citationId;
    }

    /// <summary>
    /// The number is taken as given and is not checked for range.
    /// </summary>
    public int Number { get; }
}

/// <summary>
/// A numbered footnote reference: <c>[^label]</c>.
/// Numbered by order of first appearance. Closed-but-unmatched <c>[^...]</c> falls through to link text.
/// </summary>
public sealed class BitAiFootnoteReferenceInline : BitAiMarkdownInline
{
    /// <summary>
    /// The label decides identity, so two references whose labels match after the duplicate suffix
    /// point to the same definition.
    /// </summary>
    public BitAiFootnoteReferenceInline(string label) => Label = label;

    /// <summary>
    /// The unique internal label, suffixed with "-N" for duplicates (e.g., "a", "a-1", "a-2").
    /// Stable across re-parses.
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// The 1-based footnote number, assigned by transform in first-appearance order of references.
    /// </summary>
    public int Number { get; internal set; }

    /// <summary>
    /// The 1-based superscript ordinal for this specific reference node, counting across the document.
    /// </summary>
    public int Ordinal { get; internal set; }
}

/// <summary>
/// Raw HTML segment extracted from the source. Verbatim, never executed by the renderer.
/// </summary>
public sealed class BitAiRawHtmlInline : BitAiMarkdownInline
{
    /// <summary>
    /// The markup is kept as one opaque string and this type holds it without parsing it.
    /// </summary>
    public BitAiRawHtmlInline(string html) => Html = html;

    public string Html { get; }
}
