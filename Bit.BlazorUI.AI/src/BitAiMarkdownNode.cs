namespace Bit.BlazorUI;

/// <summary>
/// A node of a parsed Markdown document.
/// </summary>
public abstract class BitAiMarkdownNode;

/// <summary>
/// A block-level node (paragraph, heading, list, table, code block...).
/// </summary>
public abstract class BitAiMarkdownBlock : BitAiMarkdownNode
{
    /// <summary>Whether the block may still grow: its text is still streaming in.</summary>
    public bool IsOpen { get; set; }
}

/// <summary>
/// An inline node of a block's text (text run, emphasis, link, code span...).
/// </summary>
public abstract class BitAiMarkdownInline : BitAiMarkdownNode;

/// <summary>
/// The value behind <see cref="BitAiCodeBlockRenderer"/>: one fenced or indented code block.
/// </summary>
public sealed record BitAiCodeBlockContext(string Code, string? Language, string? Meta, bool IsStreaming);

/// <summary>
/// The value behind <see cref="BitAiMathRenderer"/>: one math expression, as a block or inline.
/// </summary>
public sealed record BitAiMathContext(string Expression, bool IsBlock);

/// <summary>
/// A command offered when the prompt starts with "/".
/// </summary>
public sealed record BitAiSlashCommand
{
    /// <summary>The name typed after the slash.</summary>
    public required string Name { get; init; }

    /// <summary>The hint shown beside the name.</summary>
    public string? Description { get; init; }

    /// <summary>The icon class shown before the name.</summary>
    public string? Icon { get; init; }

    /// <summary>The text the prompt takes when the command is picked; "/name " when not set.</summary>
    public string? Template { get; init; }

    /// <summary>Runs instead of filling the prompt, when set.</summary>
    public Func<Task>? Handler { get; init; }
}

/// <summary>
/// The kind of a highlighted code token; each kind renders with its own class.
/// </summary>
public enum BitAiTokenKind
{
    Plain,
    Keyword,
    String,
    Comment,
    Number,
    Operator,
    Punctuation,
    Function,
    Type,
    Variable,
    Constant,
    Property,
    Attribute,
    Tag,
    Parameter,
    Label,
    Meta,
    Inserted,
    Deleted
}

/// <summary>
/// How images in assistant content load: all, only from listed hosts, on click, or never.
/// </summary>
public sealed record BitAiImagePolicy
{
    /// <summary>Shows every image.</summary>
    public static BitAiImagePolicy Allow { get; } = new() { Mode = BitAiImageMode.Allow };

    /// <summary>The loading mode.</summary>
    public BitAiImageMode Mode { get; init; }

    /// <summary>The hosts whose images show under <see cref="BitAiImageMode.AllowListedHosts"/>.</summary>
    public IReadOnlyList<string> AllowedHosts { get; init; } = [];

    /// <summary>The decision for one (absolute) image URL.</summary>
    public BitAiImageDecision Decide(string url) => Mode switch
    {
        BitAiImageMode.Allow => BitAiImageDecision.Show,
        BitAiImageMode.Block => BitAiImageDecision.Hide,
        BitAiImageMode.ClickToLoad => BitAiImageDecision.AskFirst,
        _ => Uri.TryCreate(url, UriKind.Absolute, out var uri) && AllowedHosts.Any(h => string.Equals(h, uri.Host, StringComparison.OrdinalIgnoreCase))
            ? BitAiImageDecision.Show
            : BitAiImageDecision.AskFirst
    };
}
