/*
 * Exercises the markdown parser, its incremental variant and the syntax highlighter directly,
 * without rendering anything. The tests check the block tree a full reply produces, and that an
 * unterminated fence is open while streaming and closed once the text is complete. They also cover
 * emphasis pairing, recovery after an unmatched backtick run, and the token kinds produced for C#
 * and for an unknown language.
 */
namespace Bit.BlazorUI.AI.Tests;

public class MarkdownTests
{
    /// <summary>
    /// The raw string's indentation is stripped up to the closing quotes, so each line reaches the
    /// parser starting at column zero.
    /// </summary>
    private const string Reply = """
        Intro with `code`.

        ```csharp
        var x = 1; // one
        ```

        | Name | Value |
        |:---|---:|
        | a | 1 |
        | b | **2** |

        1. first
        2. second
        - [x] done
        """;

    [Fact]
    public void A_reply_parses_into_a_code_block_a_table_and_lists()
    {
        var document = BitAiMarkdownParser.Parse(Reply);

        var code = Assert.Single(document.Blocks.OfType<BitAiCodeBlock>());
        Assert.Equal("csharp", code.Language);
        // Any trailing newline is trimmed before comparing, and the // comment stays part of the
        // code text.
        Assert.Equal("var x = 1; // one", code.Code.TrimEnd('\n'));

        var table = Assert.Single(document.Blocks.OfType<BitAiTableBlock>());
        Assert.Equal(2, table.Header.Count);
        Assert.Equal(2, table.Rows.Count);
        // ":---" marks a left-aligned column and "---:" a right-aligned one.
        Assert.Equal([BitAiColumnAlignment.Left, BitAiColumnAlignment.Right], table.Alignments);
        // The cell "**2**" parses to exactly one emphasis inline.
        Assert.IsType<BitAiEmphasisInline>(Assert.Single(table.Rows[1][1]));

        var lists = document.Blocks.OfType<BitAiListBlock>().ToList();
        // The ordered items and the task item form two separate lists, because switching from "1."
        // to "-" starts a new list.
        Assert.Equal(2, lists.Count);
        Assert.True(lists[0].IsOrdered);
        Assert.Equal(2, lists[0].Items.Count);
        // "- [x]" marks its item as checked.
        Assert.True(lists[1].Items.Single().IsChecked);
        Assert.False(document.IsOpen);
    }

    [Fact]
    public void A_streaming_code_fence_stays_open_until_the_text_is_complete()
    {
        const string partial = "Look:\n\n```js\nconst a = 1;";

        // With isComplete false and no closing fence, the code block is reported open.
        var streaming = BitAiMarkdownParser.Parse(partial, isComplete: false);
        Assert.True(streaming.Blocks.OfType<BitAiCodeBlock>().Single().IsOpen);

        var incremental = new BitAiIncrementalMarkdownParser();
        // The first call sees only the opening fence; the second passes the whole text so far plus
        // the closing fence, not just the new suffix.
        incremental.Parse("Look:\n\n```js\n", isComplete: false);
        var done = incremental.Parse(partial + "\n```\n", isComplete: true);
        var code = done.Blocks.OfType<BitAiCodeBlock>().Single();
        Assert.False(code.IsOpen);
        Assert.Equal("const a = 1;", code.Code.TrimEnd('\n'));
    }

    [Theory]
    [InlineData("**bold**", true)]
    [InlineData("**bold **", true)]
    [InlineData("*bold*", false)]
    public void Emphasis_pairs_even_with_a_loose_closer(string text, bool strong)
    {
        var paragraph = Assert.IsType<BitAiParagraphBlock>(BitAiMarkdownParser.Parse(text).Blocks.Single());

        var emphasis = paragraph.Inlines.OfType<BitAiEmphasisInline>().Single();
        Assert.Equal(strong, emphasis.IsStrong);
        Assert.Equal("bold", ((BitAiTextInline)emphasis.Inlines.Single()).Text);
    }

    [Fact]
    public void Code_spans_after_an_unmatched_double_tick_run_still_close()
    {
        // The leading double-backtick run has no matching closer, so it stays literal and the
        // single-backtick spans after it still produce code "b" and "c".
        var paragraph = Assert.IsType<BitAiParagraphBlock>(BitAiMarkdownParser.Parse("``a `b` and `c`").Blocks.Single());

        Assert.Equal(["b", "c"], paragraph.Inlines.OfType<BitAiCodeInline>().Select(c => c.Code));
    }

    [Fact]
    public void Code_is_highlighted_by_its_language()
    {
        const string code = "var s = \"hi\"; // note\nreturn 42;";

        // Tokens are start-and-length ranges into the source, so Of cuts each token's text back
        // out and joins all tokens of one kind with commas.
        var tokens = BitAiSyntaxHighlighter.Highlight(code, "cs");
        string Of(BitAiTokenKind kind) => string.Join(",", tokens.Where(t => t.Kind == kind).Select(t => code.Substring(t.Start, t.Length)));

        Assert.Equal("var,return", Of(BitAiTokenKind.Keyword));
        Assert.Equal("\"hi\"", Of(BitAiTokenKind.String));
        Assert.Equal("// note", Of(BitAiTokenKind.Comment));
        Assert.Equal("42", Of(BitAiTokenKind.Number));
        // An unknown language yields no tokens rather than an error.
        Assert.Empty(BitAiSyntaxHighlighter.Highlight(code, "no-such-language"));
    }
}
