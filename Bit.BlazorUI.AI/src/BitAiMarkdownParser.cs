/*
 * Turns markdown text into a block tree, in one pass, or in two when link or footnote definitions
 * appear. The text is split into lines, and ParseBlocks walks a line range, skipping blank lines
 * and asking ParseBlock to try each block kind in a fixed order. Each Try method moves the shared
 * index past the lines it consumed. Quotes, list items and footnotes run ParseBlocks again over
 * their stripped inner lines, one level deeper. A shared BitAiParseContext carries the options,
 * collected definitions and claimed heading ids. When isComplete is false, blocks reaching the end
 * of the text are marked open, and a half-written closing fence or trailing pipe lines are held
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bit.BlazorUI;

/// <summary>Parses markdown text into a tree of markdown blocks.</summary>
public static class BitAiMarkdownParser
{
    /// <summary>Parses <paramref name="markdown"/> into a block tree.</summary>
    /// <param name="markdown">The text to parse. Null and empty input both yield an empty document.</param>
    /// <param name="options">Parsing limits. Null uses <see cref="BitAiMarkdownOptions.Default"/>.</param>
    /// <param name="isComplete">True when the text is final. False re-parses the text while it streams; the final blocks are marked <see cref="BitAiMarkdownBlock.IsOpen"/>.</param>
    public static BitAiMarkdownDocument Parse(string markdown, BitAiMarkdownOptions? options = null, bool isComplete = true)
    {
        // An empty text returns an empty document without splitting or parsing.
        if (string.IsNullOrEmpty(markdown)) return new BitAiMarkdownDocument { IsOpen = !isComplete };

        return Parse(markdown, options ?? BitAiMarkdownOptions.Default, isComplete, blockStarts: null, null, out _);
    }

    /// <summary>Parses <paramref name="markdown"/> into a document, recording where each block starts.</summary>
    /// <param name="markdown">The text to parse.</param>
    /// <param name="options">Parsing options.</param>
    /// <param name="isComplete">True when the text is final; false re-parses streaming text.</param>
    /// <param name="blockStarts">Receives the 0-based offset in <paramref name="markdown"/> at which each block of the
    /// result starts; the list is cleared first when a second pass runs and ends up exactly as long as there are blocks.</param>
    /// <param name="usedHeadingIds">Heading ids already claimed by blocks appended before this parse, so an appended
    /// heading does not receive an id an earlier one took.</param>
    /// <param name="sawDefinitions">True when the text holds link or footnote definitions.</param>
    /// <returns>The parsed document.</returns>
    internal static BitAiMarkdownDocument Parse(string markdown, BitAiMarkdownOptions? options, bool isComplete, List<int>? blockStarts, IEnumerable<string>? usedHeadingIds, out bool sawDefinitions)
    {
        var document = new BitAiMarkdownDocument { IsOpen = !isComplete };
        sawDefinitions = false;

        // Guards the internal overload too, which the incremental parser calls directly with tails
        // that may be empty.
        if (markdown.Length is 0) return document;

        var lines = SplitLines(markdown);
        var context = new BitAiParseContext(options);

        // Seeding the context lets headings parsed here receive ids that differ from those of
        // blocks parsed earlier.
        if (usedHeadingIds is not null) context.HeadingIds.UnionWith(usedHeadingIds);

        // Only this top-level call passes blockStarts; the nested calls for quotes, list items and
        // footnotes pass none, so only top-level block starts are recorded.
        ParseBlocks(lines, 0, lines.Count, document.Blocks, context, isComplete, depth: 0, blockStarts);

        if (context.SawDefinitions)
        {
            // Texts with no definitions are parsed in a single pass. A text with any parses again,
            // now resolving references against the definitions the first pass collected.
            sawDefinitions = true;

            // A fresh context also starts heading ids over, so ids claimed by the first pass do
            // not push the second pass's headings onto different ids.
            var resolving = new BitAiParseContext(options)
            {
                LinkDefinitions = context.LinkDefinitions,
                FootnoteDefinitions = context.FootnoteDefinitions,
                ResolvesReferences = true,
            };

            if (usedHeadingIds is not null) resolving.HeadingIds.UnionWith(usedHeadingIds);

            document = new BitAiMarkdownDocument { IsOpen = !isComplete };
            // The second pass records its own starts, so the first pass's entries are discarded
            // first.
            blockStarts?.Clear();
            ParseBlocks(lines, 0, lines.Count, document.Blocks, resolving, isComplete, 0, blockStarts);
            // Footnotes are resolved after all blocks exist, so numbering follows the order of
            // references in the finished document.
            ResolveFootnotes(document, resolving);
        }

        // The recorded line numbers are turned into offsets only once, after parsing.
        if (blockStarts is not null) ConvertLinesToOffsets(markdown, blockStarts);

        return document;
    }

    /// <summary>Rewrites each recorded line number into the 0-based offset of its start in <paramref name="markdown"/>.</summary>
    private static void ConvertLinesToOffsets(string markdown, List<int> blockStarts)
    {
        // Works in one forward walk because recorded line numbers ascend. Example: for "a\n\nb",
        // lines [0, 2] become offsets [0, 3].
        var line = 0;
        var offset = 0;

        for (var i = 0; i < blockStarts.Count; i++)
        {
            while (line < blockStarts[i])
            {
                offset = markdown.IndexOf('\n', offset) + 1;
                line++;
            }

            blockStarts[i] = offset;
        }
    }

    /// <summary>Splits the text into lines at LF and CRLF line breaks, keeping a trailing empty line.</summary>
    internal static List<string> SplitLines(string text)
    {
        // Preallocation guesses about forty characters per line, with at least four slots.
        var lines = new List<string>(Math.Max(4, text.Length / 40));
        var lineStart = 0;

        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] is '\n')
            {
                // A '\r' just before the '\n' is dropped, so "a\r\nb\n" yields ["a", "b", ""].
                var end = i > lineStart && text[i - 1] is '\r' ? i - 1 : i;
                lines.Add(text.Substring(lineStart, end - lineStart));
                lineStart = i + 1;
            }
        }

        // The final piece is always added, so a text ending in '\n' gets a trailing "" line;
        // heading and paragraph code use it to tell that the last real line is finished.
        lines.Add(text.Substring(lineStart));

        return lines;
    }

    private static void ParseBlocks(List<string> lines, int start, int end, List<BitAiMarkdownBlock> output, BitAiParseContext context, bool isComplete, int depth, List<int>? blockStarts = null)
    {
        var options = context.Options;
        var index = start;

        while (index < end)
        {
            if (IsBlank(lines[index]))
            {
                index++;
                continue;
            }

            // A step that added no block, such as a definition, drops the start it recorded.
            var count = output.Count;
            // The line index is recorded now and turned into a character offset only after
            // parsing.
            blockStarts?.Add(index);

            ParseBlock(lines, ref index, end, output, context, isComplete, depth, options);

            if (blockStarts is not null && output.Count == count) blockStarts.RemoveAt(blockStarts.Count - 1);
        }
    }

    private static void ParseBlock(List<string> lines, ref int index, int end, List<BitAiMarkdownBlock> output, BitAiParseContext context, bool isComplete, int depth, BitAiMarkdownOptions options)
    {
        var line = lines[index];

        // Order decides ambiguous lines: indented code wins over everything, so "    # x" is code;
        // thematic breaks come before lists, so "* * *" is a break and not an item.
        if (IndentOf(line) >= 4 && TryIndentedCode(lines, ref index, end, output, isComplete)) return;
        if (TryFencedCode(lines, ref index, end, output, isComplete)) return;
        if (TryThematicBreak(line, ref index, output)) return;
        if (TryHeading(line, ref index, end, output, context, isComplete)) return;
        if (options.Math && TryMathBlock(lines, ref index, end, output, isComplete)) return;
        if (depth < options.MaxNestingDepth && TryQuote(lines, ref index, end, output, context, isComplete, depth)) return;
        if (depth < options.MaxNestingDepth && TryList(lines, ref index, end, output, context, isComplete, depth)) return;
        if (options.Tables && TryTable(lines, ref index, end, output, context, isComplete)) return;
        if (options.AllowRawHtml && TryHtmlBlock(lines, ref index, end, output)) return;

        // Definitions are tried only after every block kind, and a line they reject falls through
        // to a paragraph.
        if (TryDefinition(lines, ref index, end, context)) return;

        // The paragraph fallback always consumes at least one line, so the loop in ParseBlocks
        // always advances.
        ParseParagraph(lines, ref index, end, output, context, isComplete);
    }

    private static bool IsBlank(string line)
    {
        foreach (var c in line)
        {
            // char.IsWhiteSpace counts any Unicode whitespace, so a line of non-breaking spaces
            // also counts as blank.
            if (!char.IsWhiteSpace(c)) return false;
        }

        return true;
    }

    private static int NextNonBlank(List<string> lines, int index, int end)
    {
        while (index < end && IsBlank(lines[index])) index++;
        return index;
    }

    /// <summary>The indentation of a line in columns, with tabs expanded to four columns.</summary>
    private static int IndentOf(string line)
    {
        // Each tab adds four columns wherever it stands, so " \t" counts as 5.
        var columns = 0;

        foreach (var c in line)
        {
            if (c is ' ') columns++;
            else if (c is '\t') columns += 4;
            else break;
        }

        return columns;
    }

    // ---------------------------------------------------------------- blocks

    private static bool TryThematicBreak(string line, ref int index, List<BitAiMarkdownBlock> output)
    {
        if (!IsThematicBreak(line)) return false;

        output.Add(new BitAiThematicBreakBlock());
        index++;
        return true;
    }

    private static bool IsThematicBreak(string line)
    {
        // Markers may be separated by spaces or tabs: "- - -" and "***" qualify, while "--" and
        // "-*-" do not.
        var trimmed = line.Trim();
        if (trimmed.Length < 3) return false;

        var marker = trimmed[0];
        if (marker is not ('-' or '*' or '_')) return false;

        var count = 0;

        foreach (var c in trimmed)
        {
            if (c == marker) count++;
            else if (c is not ' ' and not '\t') return false;
        }

        return count >= 3;
    }

    private static bool TryHeading(string line, ref int index, int end, List<BitAiMarkdownBlock> output, BitAiParseContext context, bool isComplete)
    {
        var trimmed = line.TrimStart();
        if (trimmed.Length is 0 || trimmed[0] is not '#') return false;

        var level = 0;
        while (level < trimmed.Length && trimmed[level] is '#') level++;

        // "#x" and "####### x" are rejected, while "#" alone is a level-1 heading with empty text.
        if (level > 6 || (level < trimmed.Length && trimmed[level] is not (' ' or '\t'))) return false;

        var text = StripClosingSequence(trimmed.Substring(level).Trim());
        // Open only while streaming and the heading is the text's last line; a heading followed by
        // '\n' is closed because the split leaves an empty line after it.
        var isOpen = !isComplete && index == end - 1;

        output.Add(CreateHeading(level, text, context, isOpen));
        index++;
        return true;
    }

    private static BitAiHeadingBlock CreateHeading(int level, string text, BitAiParseContext context, bool isOpen = false)
    {
        var options = context.Options;
        var heading = new BitAiHeadingBlock(level) { IsOpen = isOpen };
        // An open heading may still be written, so its dangling delimiters are hidden like other streamed text.
        heading.Inlines.AddRange(BitAiInlineParser.Parse(text, options, isComplete: !isOpen || !options.HideDanglingDelimiters, context));

        // The id is claimed from the raw heading text, before inline markup is parsed.
        if (options.HeadingIds) heading.Id = context.ClaimHeadingId(text);

        return heading;
    }

    /// <summary>Removes an optional closing run of '#' characters from an ATX heading, and the text itself when
    /// nothing but '#' characters remains. A closing run counts only when a space or tab precedes it.</summary>
    private static string StripClosingSequence(string text)
    {
        // Examples: "Title ##" becomes "Title", "C#" stays as it is because no space precedes the
        // run, and "###" becomes empty.
        var end = text.Length;
        while (end > 0 && text[end - 1] is '#') end--;

        if (end is 0) return string.Empty;

        return end == text.Length || text[end - 1] is not (' ' or '\t') ? text : text.Substring(0, end).TrimEnd();
    }

    /// <summary>GitHub's heading anchor format: letters, digits, '-' and '_' kept, spaces become '-', case lost.</summary>
    internal static string Slug(string text)
    {
        // Punctuation is dropped and runs of separators collapse, so "Hello, World!" gives
        // "hello-world" and "A -- B" gives "a-b".
        var builder = new System.Text.StringBuilder(text.Length);

        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
            else if (c is ' ' or '-' or '_')
            {
                if (builder.Length > 0 && builder[^1] is not '-') builder.Append('-');
            }
        }

        return builder.ToString().Trim('-');
    }

    private static bool TryIndentedCode(List<string> lines, ref int index, int end, List<BitAiMarkdownBlock> output, bool isComplete)
    {
        // probe runs past blank and indented lines, while blanks marks the line after the last
        // indented one. Example ["    a", "", "    b", "", "c"]: the code is "a\n\nb", and index
        // stops at 3, leaving the trailing blank outside the block.
        var probe = index;
        var blanks = index;

        while (probe < end)
        {
            var line = lines[probe];

            if (IsBlank(line))
            {
                probe++;
                continue;
            }

            if (IndentOf(line) < 4) break;

            probe++;
            blanks = probe;
        }

        var sb = new System.Text.StringBuilder();

        for (var i = index; i < blanks; i++)
        {
            if (i > index) sb.Append('\n');
            sb.Append(StripIndent(lines[i], 4));
        }

        // Open when the scan reached the end of a streaming text.
        output.Add(new BitAiCodeBlock { IsFenced = false, Code = sb.ToString(), IsOpen = !isComplete && probe >= end });
        index = blanks;
        return true;
    }

    private static bool TryFencedCode(List<string> lines, ref int index, int end, List<BitAiMarkdownBlock> output, bool isComplete)
    {
        var trimmed = lines[index].TrimStart();
        if (trimmed.Length < 3) return false;

        var fence = trimmed[0];
        if (fence is not ('`' or '~')) return false;

        var length = 0;
        while (length < trimmed.Length && trimmed[length] == fence) length++;

        // At least three fence characters are needed; "``" is not a fence.
        if (length < 3) return false;

        var info = trimmed.Substring(length).Trim();
        // A backtick fence cannot have a backtick in its info string, so "``` a`b" is not a fence
        // and falls through to other blocks.
        if (fence == '`' && info.Contains('`')) return false;

        // The info string splits at its first space: "```csharp title=x" gives Language "csharp"
        // and Meta "title=x".
        var space = info.IndexOf(' ');
        var block = new BitAiCodeBlock
        {
            IsFenced = true,
            Language = info.Length is 0 ? null : (space < 0 ? info : info.Substring(0, space)),
            Meta = space < 0 ? null : info.Substring(space + 1).Trim(),
        };

        var code = new System.Text.StringBuilder();
        var probe = index + 1;
        var closed = false;

        while (probe < end)
        {
            var fenceCandidate = lines[probe].Trim();

            // A closing fence is a line, at any indentation, of only the same fence character and
            // at least as long: "~~~~" closes "~~~", but "``" does not close "```", and "```js"
            // never closes.
            if (fenceCandidate.Length >= length && fenceCandidate.All(c => c == fence))
            {
                closed = true;
                probe++;
                break;
            }

            // A closing fence still being streamed at the end of the text is dropped rather than shown as code.
            if (!isComplete && probe == end - 1 && IsFencePrefix(fenceCandidate, fence, length))
            {
                probe++;
                break;
            }

            if (code.Length > 0) code.Append('\n');
            // Content lines are kept verbatim; the opening fence's indentation is not removed from
            // them.
            code.Append(lines[probe]);
            probe++;
        }

        block.Code = code.ToString();
        // A fence left unclosed in a complete text yields a closed block running to the end.
        block.IsOpen = !closed && !isComplete;
        output.Add(block);
        index = probe;
        return true;
    }

    private static bool IsFencePrefix(string candidate, char fence, int fenceLength)
    {
        // True for a shorter run of the fence character, such as "``" under a three-character
        // fence; a full run would already have closed the block.
        if (candidate.Length is 0 || candidate.Length >= fenceLength) return false;
        foreach (var c in candidate) if (c != fence) return false;
        return true;
    }

    private static bool TryMathBlock(List<string> lines, ref int index, int end, List<BitAiMarkdownBlock> output, bool isComplete)
    {
        var trimmed = lines[index].Trim();
        if (!trimmed.StartsWith("$$", StringComparison.Ordinal)) return false;

        var sb = new System.Text.StringBuilder();
        var closed = false;

        // "$$x$$" is a whole block on one line; "$$" alone, at only two characters, takes the
        // multi-line path below.
        if (trimmed.Length >= 4 && trimmed.EndsWith("$$", StringComparison.Ordinal))
        {
            sb.Append(trimmed.Substring(2, trimmed.Length - 4));
            closed = true;
            index++;
        }
        else
        {
            sb.Append(trimmed.Substring(2));
            var probe = index + 1;

            while (probe < end)
            {
                var candidate = lines[probe].Trim();

                // The first line ending in "$$" closes the block, and any text before the marker,
                // for example "b" in "b$$", is kept as content.
                if (candidate.EndsWith("$$", StringComparison.Ordinal))
                {
                    if (candidate.Length > 2)
                    {
                        if (sb.Length > 0) sb.Append('\n');
                        sb.Append(candidate.Substring(0, candidate.Length - 2));
                    }

                    closed = true;
                    probe++;
                    break;
                }

                if (sb.Length > 0) sb.Append('\n');
                sb.Append(lines[probe]);
                probe++;
            }

            index = probe;
        }

        // The collected expression is trimmed, so blank lines next to the markers vanish.
        output.Add(new BitAiMathBlock(sb.ToString().Trim()) { IsOpen = !closed && !isComplete });
        return true;
    }

    private static bool TryQuote(List<string> lines, ref int index, int end, List<BitAiMarkdownBlock> output, BitAiParseContext context, bool isComplete, int depth)
    {
        if (!IsQuoteLine(lines[index])) return false;

        var inner = new List<string>();
        var probe = index;

        // After the first marked line, a non-blank line that would not start its own block
        // continues the quote lazily, so "> a\nb" makes one quote.
        while (probe < end && (IsQuoteLine(lines[probe]) || (inner.Count > 0 && IsLazyQuoteLine(lines, probe, end, context))))
        {
            inner.Add(StripQuoteMarker(lines[probe]));
            probe++;
        }

        var quote = new BitAiQuoteBlock();
        // Inner content counts as complete once a line after the quote exists, because nothing
        // more can be added to it.
        ParseBlocks(inner, 0, inner.Count, quote.Blocks, context, isComplete || probe < end, depth + 1);
        quote.IsOpen = !isComplete && probe >= end;
        output.Add(quote);
        index = probe;
        return true;
    }

    /// <summary>A line continued lazily, that is, without its own marker, which therefore must not read as a
    /// block of its own (an ATX heading, a fence, a thematic break, raw html or a list item).</summary>
    private static bool IsLazyQuoteLine(List<string> lines, int index, int end, BitAiParseContext context)
    {
        return !IsBlank(lines[index]) && !StartsNewBlock(lines, index, end, context);
    }

    private static bool IsQuoteLine(string line) => line.TrimStart().StartsWith('>');

    private static string StripQuoteMarker(string line)
    {
        var trimmed = line.TrimStart();
        if (!trimmed.StartsWith('>')) return line;

        trimmed = trimmed.Substring(1);
        // Only one space after '>' is removed, so ">  a" becomes " a".
        return trimmed.StartsWith(' ') ? trimmed.Substring(1) : trimmed;
    }

    /// <param name="ContentIndent">The number of leading columns of an item's own lines that come from the marker
    /// and its following space.</param>
    private readonly record struct ListMarker(bool IsOrdered, int Start, int ContentIndent, char Bullet)
    {
        /// <summary>
        /// Items belong together only with the same kind and marker character: "- a\n* b" and "1.
        /// a\n2) b" each form two lists.
        /// </summary>
        public bool Continues(ListMarker first) => IsOrdered == first.IsOrdered && Bullet == first.Bullet;
    }

    private static ListMarker? TryReadListMarker(string line)
    {
        var indent = IndentOf(line);
        var trimmed = line.TrimStart();
        if (trimmed.Length is 0) return null;

        if (trimmed[0] is '-' or '*' or '+')
        {
            // ContentIndent counts the indentation plus the marker and one space: "- x" gives 2, "
            // 12. x" gives 6.
            return trimmed.Length >= 2 && trimmed[1] is (' ' or '\t')
                ? new ListMarker(false, 1, indent + 2, trimmed[0])
                : null;
        }

        var digits = 0;
        while (digits < trimmed.Length && char.IsAsciiDigit(trimmed[digits])) digits++;

        // At most nine digits keeps int.Parse within int range, since 999999999 is below
        // int.MaxValue.
        return digits > 0 && digits <= 9 && digits < trimmed.Length
               && trimmed[digits] is ('.' or ')')
               && digits + 1 < trimmed.Length
               && trimmed[digits + 1] is (' ' or '\t')
            ? new ListMarker(true, int.Parse(trimmed.Substring(0, digits)), indent + digits + 2, trimmed[digits])
            : null;
    }

    private static bool TryList(List<string> lines, ref int index, int end, List<BitAiMarkdownBlock> output, BitAiParseContext context, bool isComplete, int depth)
    {
        var first = TryReadListMarker(lines[index]);
        if (first is null) return false;

        var list = new BitAiListBlock { IsOrdered = first.Value.IsOrdered, Start = first.Value.Start };
        var probe = index;
        var loose = false;

        while (probe < end)
        {
            // A blank line ends the list unless the next non-blank line is a continuing item
            // marker; a blank between items makes the whole list loose.
            if (IsBlank(lines[probe]))
            {
                var next = NextNonBlank(lines, probe, end);
                if (next >= end) break;

                var marker = TryReadListMarker(lines[next]);
                if (marker is null || !marker.Value.Continues(first.Value)) break;

                loose = true;
                probe = next;
                continue;
            }

            if (IsThematicBreak(lines[probe])) break;

            var item = TryReadListMarker(lines[probe]);
            if (item is null || !item.Value.Continues(first.Value)) break;

            var start = probe;
            probe++;

            while (probe < end)
            {
                var line = lines[probe];

                if (IsBlank(line))
                {
                    var next = NextNonBlank(lines, probe, end);
                    // Blank lines stay inside an item only when the next non-blank line is
                    // indented to the item's content column.
                    if (next >= end || IndentOf(lines[next]) < item.Value.ContentIndent) break;

                    probe = next;
                    continue;
                }

                if (IndentOf(line) >= item.Value.ContentIndent)
                {
                    probe++;
                    continue;
                }

                // Lazy continuation: a line without enough indentation continues the item's paragraph,
                // unless it is a list marker or would start a different block of its own.
                var nested = TryReadListMarker(line);
                // A new marker at lower indentation ends the item and starts the next one, or ends
                // the list.
                if (nested is not null || StartsNewBlock(lines, probe, end, context)) break;

                probe++;
            }

            // An item is complete once further lines exist after it, so only the text's last item
            // is parsed as streaming.
            list.Items.Add(BuildItem(lines, start, probe, item.Value, context, isComplete || probe < end, depth));
        }

        list.IsLoose = loose;
        list.IsOpen = !isComplete && probe >= end;
        output.Add(list);
        // Guarantees the caller's index moves forward by at least one line.
        index = Math.Max(probe, index + 1);
        return true;
    }

    private static BitAiListItemBlock BuildItem(List<string> lines, int start, int end, ListMarker marker, BitAiParseContext context, bool isComplete, int depth)
    {
        var item = new BitAiListItemBlock();
        var inner = new List<string>(end - start);

        for (var i = start; i < end; i++)
        {
            var line = lines[i];

            if (i == start)
            {
                // The first line drops its indentation, the marker and the single space or tab after it.
                var trimmedLine = line.TrimStart();
                // The text after the first space or tab is kept as is, so "-  two" leaves " two"
                // for the inner parse.
                var space = trimmedLine.IndexOfAny([' ', '\t']);
                line = space < 0 ? string.Empty : trimmedLine.Substring(space + 1);

                // "[x] done" and "[X] done" give a checked item with text "done", "[ ] a" an
                // unchecked one, and "[?] a" stays plain text.
                if (context.Options.TaskLists && line.Length >= 3 && line[0] == '[' && line[2] == ']')
                {
                    var mark = char.ToLowerInvariant(line[1]);

                    if (mark is ' ' or 'x')
                    {
                        item.IsChecked = mark is 'x';
                        line = line.Substring(3).TrimStart();
                    }
                }
            }
            else
            {
                line = StripIndent(line, marker.ContentIndent);
            }

            inner.Add(line);
        }

        ParseBlocks(inner, 0, inner.Count, item.Blocks, context, isComplete, depth + 1);
        return item;
    }

    /// <summary>Removes up to <paramref name="columns"/> columns of leading indentation, expanding tabs.</summary>
    private static string StripIndent(string line, int columns)
    {
        var removed = 0;
        var index = 0;

        while (index < line.Length && removed < columns)
        {
            if (line[index] is ' ') removed++;
            else if (line[index] is '\t')
            {
                // A tab that overshoots the columns left is replaced by its extra columns as
                // spaces: stripping 2 from "\tcode" gives "  code".
                if (removed + 4 > columns) return new string(' ', removed + 4 - columns) + line.Substring(index + 1);
                removed += 4;
            }
            else break;

            index++;
        }

        return line.Substring(index);
    }

    private static bool TryTable(List<string> lines, ref int index, int end, List<BitAiMarkdownBlock> output, BitAiParseContext context, bool isComplete)
    {
        // A table is a header row followed by a delimiter row; its rows run up to the first blank line
        // or line without a pipe.
        if (index + 1 >= end) return false;

        var header = lines[index];
        if (!header.Contains('|')) return false;

        // True when the delimiter row is the last line of a streaming text, so a half-typed row
        // such as "| --- | :" still counts.
        var isBeingWritten = !isComplete && index + 2 == end;
        var alignments = ParseAlignments(lines[index + 1], isBeingWritten);
        if (alignments is null) return false;

        var headerCells = SplitRow(header);
        if (headerCells.Count is 0) return false;

        var options = context.Options;
        var table = new BitAiTableBlock();
        // Missing alignments are padded to the header's width with None: header "a | b | c" over
        // "|---|" gets [None, None, None].
        table.Alignments.AddRange(alignments);

        foreach (var cell in headerCells)
        {
            // Header cells are parsed as complete, since a delimiter row already follows them.
            table.Header.Add(BitAiInlineParser.Parse(cell, options, isComplete: true, context));
        }

        while (table.Alignments.Count < table.Header.Count) table.Alignments.Add(BitAiColumnAlignment.None);

        var probe = index + 2;

        while (probe < end)
        {
            var line = lines[probe];
            if (IsBlank(line) || !line.Contains('|')) break;

            var cells = SplitRow(line);
            var row = new List<List<BitAiMarkdownInline>>(cells.Count);
            var isLastLine = probe == end - 1;

            foreach (var cell in cells)
            {
                // Only cells on the text's last line are parsed as streaming; earlier rows are
                // finished.
                row.Add(BitAiInlineParser.Parse(cell, options, isComplete || !isLastLine, context));
            }

            table.Rows.Add(row);
            probe++;
        }

        table.IsOpen = !isComplete && probe >= end;
        output.Add(table);
        index = probe;
        return true;
    }

    /// <summary>Parses a table's delimiter row, or returns null when it is not one.</summary>
    /// <param name="isBeingWritten">True when the row may still be being written; then a last cell of a single ':'
    /// at the end of the line counts as a left-aligned column.</param>
    private static List<BitAiColumnAlignment>? ParseAlignments(string line, bool isBeingWritten = false)
    {
        // Quick rejection: a delimiter row needs at least one '-' and one '|'.
        if (!line.Contains('-') || !line.Contains('|')) return null;

        var alignments = new List<BitAiColumnAlignment>();
        var cells = SplitRow(line);

        for (var i = 0; i < cells.Count; i++)
        {
            var cell = cells[i].Trim();
            if (cell.Length is 0) return null;

            // Streaming exception: a last cell of only ":" at the line's end, as in "| --- | :",
            // is taken as left-aligned.
            if (isBeingWritten && i == cells.Count - 1 && cell == ":" && line.TrimEnd().EndsWith(':'))
            {
                alignments.Add(BitAiColumnAlignment.Left);
                continue;
            }

            // Colons mark alignment: ":--" is left, "--:" right, ":-:" center and "---" none; any
            // other character rejects the whole row.
            var left = cell[0] is ':';
            var right = cell[^1] is ':';
            var dashes = cell.Trim(':');
            if (dashes.Length is 0 || dashes.Any(c => c is not '-')) return null;

            alignments.Add((left, right) switch
            {
                (true, true) => BitAiColumnAlignment.Center,
                (true, _) => BitAiColumnAlignment.Left,
                (_, true) => BitAiColumnAlignment.Right,
                _ => BitAiColumnAlignment.None,
            });
        }

        return alignments.Count > 0 ? alignments : null;
    }

    private static List<string> SplitRow(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.StartsWith('|')) trimmed = trimmed.Substring(1);
        // A trailing "\|" is an escaped pipe belonging to the last cell, so it is not removed as
        // an outer border.
        if (trimmed.EndsWith('|') && !trimmed.EndsWith("\\|", StringComparison.Ordinal)) trimmed = trimmed.Substring(0, trimmed.Length - 1);

        var cells = new List<string>();
        var current = new System.Text.StringBuilder();

        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];

            // "\|" inside a row becomes a literal pipe: "a | b \| c" splits into "a" and "b | c".
            if (c is '\\' && i + 1 < trimmed.Length && trimmed[i + 1] is '|')
            {
                current.Append('|');
                i++;
                continue;
            }

            if (c is '|')
            {
                cells.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        cells.Add(current.ToString().Trim());
        return cells;
    }

    private static bool TryHtmlBlock(List<string> lines, ref int index, int end, List<BitAiMarkdownBlock> output)
    {
        var line = lines[index];
        var trimmed = line.TrimStart();
        if (!IsHtmlBlockStart(trimmed, interruptingParagraph: false)) return false;

        var sb = new System.Text.StringBuilder();
        var probe = index;

        // An HTML block runs until the first blank line, and its lines are kept verbatim.
        while (probe < end && !IsBlank(lines[probe]))
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(lines[probe]);
            probe++;
        }

        output.Add(new BitAiHtmlBlock(sb.ToString()));
        index = probe;
        return true;
    }

    /// <summary>The block-level elements whose tags may interrupt a paragraph as an HTML block.</summary>
    private static readonly HashSet<string> BlockLevelTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "address", "article", "aside", "blockquote", "body", "center", "details", "dialog", "dir", "div", "dl",
        "dd", "dt", "fieldset", "figcaption", "figure", "footer", "form", "frame", "frameset", "h1", "h2", "h3",
        "h4", "h5", "h6", "head", "header", "hr", "html", "iframe", "legend", "li", "main", "menu", "nav", "ol",
        "p", "pre", "script", "section", "style", "summary", "table", "tbody", "td", "tfoot", "th", "thead",
        "title", "tr", "ul",
    };

    /// <summary>Whether a line opens an HTML block: a comment, a declaration or CDATA section, or an opening or
    /// closing tag. While interrupting a paragraph only a comment or a block-level tag qualifies.</summary>
    private static bool IsHtmlBlockStart(string trimmed, bool interruptingParagraph)
    {
        // "<div class=x>" and "</p>" qualify, while "<3" and "<a" (under three characters) do not.
        if (trimmed.Length < 3 || trimmed[0] is not '<') return false;

        if (trimmed.StartsWith("<!--", StringComparison.Ordinal)) return true;
        // Declarations and CDATA, such as "<!DOCTYPE html>" or "<![CDATA[", start a block only
        // when they are not interrupting a paragraph.
        if (trimmed[1] is '!' && !interruptingParagraph) return char.IsAsciiLetter(trimmed[2]) || trimmed[2] is '[';

        var position = 1;
        if (trimmed[position] is '/') position++;

        var nameStart = position;
        if (position >= trimmed.Length || !char.IsAsciiLetter(trimmed[position])) return false;

        while (position < trimmed.Length && (char.IsAsciiLetterOrDigit(trimmed[position]) || trimmed[position] is '-')) position++;

        if (position < trimmed.Length && trimmed[position] is not (' ' or '\t' or '/' or '>')) return false;

        // An inline tag such as "<span>" starts a block on its own line, but it cannot interrupt a
        // paragraph.
        return !interruptingParagraph || BlockLevelTags.Contains(trimmed[nameStart..position]);
    }

    private static bool TryDefinition(List<string> lines, ref int index, int end, BitAiParseContext context)
    {
        var line = lines[index];
        if (IndentOf(line) >= 4) return false;

        var trimmed = line.TrimStart();
        if (trimmed.Length < 4 || trimmed[0] is not '[') return false;

        var close = trimmed.IndexOf(']', 1);
        // Labels whose closing bracket lies past 1000 characters are not read as definitions.
        if (close < 0 || close > 1000 || close + 1 >= trimmed.Length || trimmed[close + 1] != ':') return false;

        var label = trimmed.AsSpan(1, close - 1);
        if (label.IsWhiteSpace() || label.Contains('[')) return false;

        if (label[0] == '^')
        {
            // Footnote labels need at least one character after '^' and no spaces or tabs; a
            // rejected line falls through to a paragraph.
            if (!context.Options.Footnotes || label.Length < 2 || label[1..].ContainsAny(" \t")) return false;

            ReadFootnoteDefinition(lines, ref index, end, context, label[1..].ToString(), trimmed.Substring(close + 2));
            return true;
        }

        // An invalid tail leaves the line to be parsed as a paragraph. Labels are normalized, and
        // TryAdd keeps the first definition of a repeated label.
        if (!TryReadLinkDefinitionTail(trimmed.AsSpan(close + 2), out var destination, out var title)) return false;

        (context.LinkDefinitions ?? (context.LinkDefinitions = new Dictionary<string, BitAiLinkReferenceDefinition>(StringComparer.Ordinal)))
            .TryAdd(BitAiParseContext.NormalizeLabel(label), new BitAiLinkReferenceDefinition(destination, title));

        index++;
        return true;
    }

    private static bool TryReadLinkDefinitionTail(ReadOnlySpan<char> tail, out string url, out string? title)
    {
        url = string.Empty;
        title = null;
        tail = tail.Trim();

        if (tail.Length is 0) return false;

        var position = 0;

        // "<a b> 'T'" gives url "a b" and title "T", while "/url \"Title\"" gives "/url" and
        // "Title".
        if (tail[0] is '<')
        {
            var close = tail.IndexOf('>');
            if (close < 0 || tail.Slice(1, close - 1).Contains('<')) return false;

            url = tail.Slice(1, close - 1).ToString();
            position = close + 1;
        }
        else
        {
            var count = 0;
            while (count < tail.Length && !char.IsWhiteSpace(tail[count])) count++;

            url = tail.Slice(0, count).ToString();
            position = count;
        }

        var rest = tail[position..];
        if (rest.Length is 0) return true;
        if (!char.IsWhiteSpace(rest[0])) return false;

        rest = rest.Trim();
        if (rest.Length < 2) return false;

        // A title must be wrapped in matching quotes or parentheses, so "/url junk" is rejected,
        // and a url with nothing after it has a null title.
        var quote = rest[0] switch { '"' => '"', '\'' => '\'', '(' => ')', _ => '\0' };
        if (quote is '\0' || rest[^1] != quote) return false;

        title = rest[1..^1].ToString();
        return true;
    }

    private static void ReadFootnoteDefinition(List<string> lines, ref int index, int end, BitAiParseContext context, string label, string firstLine)
    {
        var content = new List<string>();
        var probe = index + 1;

        // The text after "]:" is the first content line; content is kept as raw lines and parsed
        // only for footnotes that are referenced.
        content.Add(firstLine.Trim());

        while (probe < end)
        {
            var line = lines[probe];

            if (IsBlank(line))
            {
                var next = NextNonBlank(lines, probe, end);
                // Blank lines are kept only when the next non-blank line is indented by four
                // columns, which continues the footnote.
                if (next >= end || IndentOf(lines[next]) < 4) break;

                while (probe < next)
                {
                    content.Add(string.Empty);
                    probe++;
                }

                continue;
            }

            if (IndentOf(line) >= 4)
            {
                content.Add(StripIndent(line, 4));
                probe++;
                continue;
            }

            // An unindented line continues the footnote lazily unless a blank line came before it,
            // it starts a block, or it opens another definition.
            if (IsBlank(content[^1]) || StartsNewBlock(lines, probe, end, context) || LooksLikeDefinition(line)) break;

            content.Add(line);
            probe++;
        }

        (context.FootnoteDefinitions ?? (context.FootnoteDefinitions = new Dictionary<string, List<string>>(StringComparer.Ordinal)))
            .TryAdd(BitAiParseContext.NormalizeLabel(label.AsSpan()), content);

        index = probe;
    }

    private static bool LooksLikeDefinition(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed.Length < 4 || trimmed[0] is not '[') return false;

        var close = trimmed.IndexOf(']', 1);
        return close > 1 && close + 1 < trimmed.Length && trimmed[close + 1] is ':';
    }

    /// <summary>Resolves footnote labels to numbered footnotes appended to the document in first-reference
    /// order, and parses their content blocks.</summary>
    private static void ResolveFootnotes(BitAiMarkdownDocument document, BitAiParseContext context)
    {
        // Without footnote definitions, references are left unnumbered and no footnotes are added.
        if (context.FootnoteDefinitions is null) return;

        var byLabel = new Dictionary<string, BitAiFootnoteBlock>(StringComparer.Ordinal);

         void VisitBlocks(List<BitAiMarkdownBlock> blocks)
        {
            foreach (var block in blocks)
            {
                switch (block)
                {
                    case BitAiParagraphBlock paragraph:
                        VisitInlines(paragraph.Inlines);
                        break;
                    case BitAiHeadingBlock heading:
                        VisitInlines(heading.Inlines);
                        break;
                    case BitAiQuoteBlock quote:
                        VisitBlocks(quote.Blocks);
                        break;
                    case BitAiListBlock list:
                        foreach (var item in list.Items) VisitBlocks(item.Blocks);
                        break;
                    case BitAiTableBlock table:
                        foreach (var cell in table.Header) VisitInlines(cell);
                        foreach (var row in table.Rows) foreach (var cell in row) VisitInlines(cell);
                        break;
                }
            }
        }

         void VisitInlines(List<BitAiMarkdownInline> inlines)
        {
            foreach (var inline in inlines)
            {
                switch (inline)
                {
                    case BitAiFootnoteReferenceInline reference:
                        {
                            var normalized = BitAiParseContext.NormalizeLabel(reference.Label.AsSpan());

                            if (!byLabel.TryGetValue(normalized, out var footnote))
                            {
                                // Numbers are assigned in order of first reference, starting at 1;
                                // a label referenced again reuses its footnote.
                                footnote = new BitAiFootnoteBlock(reference.Label, document.Footnotes.Count + 1);
                                byLabel[normalized] = footnote;
                                document.Footnotes.Add(footnote);
                            }

                            reference.Number = footnote.Number;
                            // Ordinal counts the references to one footnote: the second reference
                            // to a note gets 2.
                            reference.Ordinal = ++footnote.ReferenceCount;
                            break;
                        }
                    case BitAiEmphasisInline emphasis:
                        VisitInlines(emphasis.Inlines);
                        break;
                    case BitAiStrikethroughInline strikethrough:
                        VisitInlines(strikethrough.Inlines);
                        break;
                    case BitAiLinkInline link:
                        VisitInlines(link.Inlines);
                        break;
                }
            }
        }

        VisitBlocks(document.Blocks);

        // The loop bound is read on every pass, so footnotes appended while visiting earlier
        // footnotes are also parsed.
        for (var i = 0; i < document.Footnotes.Count; i++)
        {
            var footnote = document.Footnotes[i];
            var content = context.FootnoteDefinitions[BitAiParseContext.NormalizeLabel(footnote.Label.AsSpan())];

            // Footnote content is always parsed as complete and at depth 1, which takes one level
            // off the nesting limit.
            ParseBlocks(content, 0, content.Count, footnote.Blocks, context, true, depth: 1);

            // References inside a footnote's own blocks may append further footnotes, which this loop then reaches.
            VisitBlocks(footnote.Blocks);
        }
    }

    private static void ParseParagraph(List<string> lines, ref int index, int end, List<BitAiMarkdownBlock> output, BitAiParseContext context, bool isComplete)
    {
        var options = context.Options;
        var text = new System.Text.StringBuilder();
        var probe = index;
        var level = 0;
        var pipeStart = -1;

        while (probe < end)
        {
            var line = lines[probe];
            if (IsBlank(line)) break;

            if (probe > index)
            {
                var trimmed = line.Trim();

                // A setext heading's underline is the last line of its paragraph.
                if (trimmed.Length > 0 && trimmed.All(c => c is '='))
                {
                    level = 1;
                    probe++;
                    break;
                }
                // The "---" underline is checked before StartsNewBlock, which would otherwise read
                // it as a thematic break, so "Title\n---" is a level-2 heading.
                if (trimmed.Length > 0 && trimmed.All(c => c is '-'))
                {
                    level = 2;
                    probe++;
                    break;
                }

                // Passing isComplete lets a table header whose delimiter row is still being
                // written interrupt the paragraph.
                if (StartsNewBlock(lines, probe, end, context, isComplete)) break;
            }

            var content = line.TrimStart(' ', '\t');

            // Remembers where the current run of lines opening with a pipe starts in the text.
            if (pipeStart < 0 && content.Length > 0 && content[0] is '|') pipeStart = text.Length;
            else if (pipeStart >= 0 && content.Length is not 0 && content[0] is not '|') pipeStart = -1;

            if (text.Length > 0) text.Append('\n');
            text.Append(content);
            probe++;
        }

        // While streaming, a trailing run of pipe lines may be a table still being written, so it is held back.
        if (pipeStart >= 0
            && level is 0
            && !isComplete
            && options.Tables
            && options.HideDanglingDelimiters
            && (probe >= end || probe == end - 1 && IsBlank(lines[probe])))
        {
            // Example streaming "Intro\n| a | b": pipeStart is 5, so the text is cut back to
            // "Intro". The check also applies when only the trailing empty line follows, as in a
            // text ending in '\n'.
            text.Length = pipeStart;
        }

        var body = text.ToString();
        // At least one line is consumed even when nothing is emitted.
        index = Math.Max(probe, index + 1);

        // Holding back the pipe lines may leave nothing to show.
        if (body.Trim().Length is 0) return;

        // Only a streaming paragraph that reaches the text's end is open.
        var open = !isComplete && probe >= end;

        if (level > 0)
        {
            // A setext heading is always closed, because its underline has already arrived.
            output.Add(CreateHeading(level, body, context, isOpen: false));
            return;
        }

        var paragraph = new BitAiParagraphBlock { IsOpen = open };
        // Dangling delimiters are hidden only in an open paragraph, and only when the option asks
        // for it.
        paragraph.Inlines.AddRange(BitAiInlineParser.Parse(body, options, !open || !options.HideDanglingDelimiters, context));
        output.Add(paragraph);
    }

    /// <summary>Whether the line at <paramref name="index"/> would interrupt a paragraph as a new block: a blank
    /// line, an ATX heading, a fence, a quote, a list item, a thematic break, display math, a table header whose
    /// next line is a delimiter row, or a comment or block-level HTML tag.</summary>
    private static bool StartsNewBlock(List<string> lines, int index, int end, BitAiParseContext context, bool isComplete = true)
    {
        var options = context.Options;
        var line = lines[index];
        var trimmed = line.TrimStart();
        if (trimmed.Length is 0) return true;

        // A '#' line interrupts only when it is a valid heading, so "#hashtag" stays inside the
        // paragraph.
        if (trimmed[0] is '#' && TryHeadingLevel(trimmed) > 0) return true;
        if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal)) return true;
        if (trimmed.StartsWith('>')) return true;
        if (TryReadListMarker(line) is not null) return true;
        if (IsThematicBreak(line)) return true;
        if (options.Math && IsDisplayMathLine(trimmed)) return true;

        // A pipe line interrupts only when the next line is a delimiter row, making it a table
        // header.
        if (options.Tables && index + 1 < end && line.Contains('|'))
        {
            var isBeingWritten = !isComplete && index + 2 == end;
            if (ParseAlignments(lines[index + 1], isBeingWritten) is not null) return true;
        }

        // Only a comment or a block-level html tag interrupts a paragraph; an inline tag may stand mid-sentence.
        return options.AllowRawHtml && IsHtmlBlockStart(trimmed, interruptingParagraph: true);
    }

    private static bool IsDisplayMathLine(string trimmed)
    {
        var line = trimmed.TrimEnd();
        // "$$" alone or "$$x$$" interrupts a paragraph, while "$$x" does not.
        return line is "$$" || (line.Length >= 4 && line.StartsWith("$$", StringComparison.Ordinal) && line.EndsWith("$$", StringComparison.Ordinal));
    }

    /// <summary>The heading level of a trimmed line that opens with one: one to six '#' characters, followed by the
    /// end of the line or a space or tab. Zero means not a heading.</summary>
    private static int TryHeadingLevel(string trimmed)
    {
        var count = 0;
        while (count < trimmed.Length && trimmed[count] is '#') count++;

        // Examples: "#" gives 1, "## a" gives 2, "#x" and "####### a" give 0.
        return count is > 0 and <= 6 && (count == trimmed.Length || trimmed[count] is ' ' or '\t') ? count : 0;
    }
}
