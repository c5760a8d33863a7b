/*
 * Node types of the block tree the markdown parser builds. Containers (document, quote, list item,
 * footnote) hold child block lists, while paragraphs, headings and table cells hold inline lists.
 * Setters are internal, so only code in this assembly fills them in.
 */
namespace Bit.BlazorUI;

public sealed class BitAiMarkdownDocument : BitAiMarkdownBlock
{
    public List<BitAiMarkdownBlock> Blocks { get; } = [];
    /// <summary>
    /// Holds only footnotes that are referenced, in order of first reference; definitions that are
    /// never referenced do not appear.
    /// </summary>
    public List<BitAiFootnoteBlock> Footnotes { get; } = [];
}

public sealed class BitAiParagraphBlock : BitAiMarkdownBlock
{
    public List<BitAiMarkdownInline> Inlines { get; } = [];
}

public sealed class BitAiHeadingBlock(int level) : BitAiMarkdownBlock
{
    /// <summary>
    /// Out-of-range levels are clamped, so 0 becomes 1 and 9 becomes 6.
    /// </summary>
    public int Level { get; } = Math.Clamp(level, 1, 6);
    public List<BitAiMarkdownInline> Inlines { get; } = [];
    /// <summary>
    /// Stays null when heading ids are turned off in the options.
    /// </summary>
    public string? Id { get; internal set; }
}

public sealed class BitAiCodeBlock : BitAiMarkdownBlock
{
    private bool _isFenced;

    public string Code { get; internal set; } = string.Empty;
    public string? Language { get; internal set; }
    public string? Meta { get; internal set; }
    internal bool IsFenced { set => _isFenced = value; }
}

public sealed class BitAiListBlock : BitAiMarkdownBlock
{
    public bool IsOrdered { get; internal set; }
    /// <summary>
    /// For an ordered list this is the first item's number, for example 3 for "3. x"; for bullet
    /// lists it stays 1.
    /// </summary>
    public int Start { get; internal set; } = 1;
    /// <summary>
    /// Set when a blank line separates two items of the list.
    /// </summary>
    public bool IsLoose { get; internal set; }
    public List<BitAiListItemBlock> Items { get; } = [];
}

public sealed class BitAiListItemBlock : BitAiMarkdownBlock
{
    public List<BitAiMarkdownBlock> Blocks { get; } = [];
    /// <summary>
    /// Null for an item without a task box; true for "[x]" or "[X]", false for "[ ]".
    /// </summary>
    public bool? IsChecked { get; internal set; }
}

public sealed class BitAiQuoteBlock : BitAiMarkdownBlock
{
    public List<BitAiMarkdownBlock> Blocks { get; } = [];
}

public sealed class BitAiTableBlock : BitAiMarkdownBlock
{
    /// <summary>
    /// One inline list per header cell; each row in Rows is a list of such cells.
    /// </summary>
    public List<List<BitAiMarkdownInline>> Header { get; } = [];
    public List<List<List<BitAiMarkdownInline>>> Rows { get; } = [];
    public List<BitAiColumnAlignment> Alignments { get; } = [];
}

public sealed class BitAiThematicBreakBlock : BitAiMarkdownBlock;

public sealed class BitAiFootnoteBlock(string label, int number) : BitAiMarkdownBlock
{
    public string Label { get; } = label;
    /// <summary>
    /// 1-based, counted in the order footnotes are first referenced; ReferenceCount counts every
    /// reference to the footnote.
    /// </summary>
    public int Number { get; } = number;
    public int ReferenceCount { get; internal set; }
    public List<BitAiMarkdownBlock> Blocks { get; } = [];
}

public sealed class BitAiMathBlock(string expression) : BitAiMarkdownBlock
{
    public string Expression { get; } = expression;
}

public sealed class BitAiHtmlBlock(string html) : BitAiMarkdownBlock
{
    public string Html { get; } = html;
}
