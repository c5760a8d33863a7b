/*
 * Parses one line or paragraph of inline Markdown into a list of inline objects in a single
 * left-to-right scan. Literal characters collect in a text buffer, which is flushed into a doubly
 * linked list of nodes whenever a code span, entity, math span, footnote, citation, autolink or
 * raw HTML tag is recognised. Emphasis and strikethrough runs become placeholder nodes recorded on
 * a delimiter stack, and `[` or `![` is pushed on a bracket stack. A `]` resolves a link or image
 * and replaces everything from its bracket onward. When the scan ends, the remaining emphasis is
 * paired and `Emit` flattens the list into inlines. When the input is incomplete (still
 * streaming), constructs that a later chunk could still finish are held back rather than shown
 * literally.
 */
using System.Net;
using System.Text;
using System.Globalization;

namespace Bit.BlazorUI;

/// <summary>Parses inline Markdown: emphasis, links, code spans, entities, and math.</summary>
public static partial class BitAiInlineParser
{
    /// <summary>
    /// Tag names that never get a closing partner, so `PairTags` does not push them as open
    /// elements; the comparison ignores case.
    /// </summary>
    private static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "area","base","br","col","embed","hr","img","input","link",
        "meta","param","source","track","wbr"
    };

    /// <summary>Parses a line or paragraph into inline text, formatting, links, and media.</summary>
    internal static List<BitAiMarkdownInline> Parse(string text, BitAiMarkdownOptions options, bool isComplete, BitAiParseContext? context)
    {
        // Null or empty input returns an empty list without creating a scanner.
        if (string.IsNullOrEmpty(text)) return [];
        // Every call builds a fresh scanner, so all of its caches and stacks belong to this one
        // text.
        return new Scanner(text, options, isComplete, context).Run();
    }

    /// <summary>CommonMark punctuation that may be escaped: `\!` – `\/`, `\:` – `\@`, `\[` – `` \` ``, `\{` – `\~`.</summary>
    private static bool IsAsciiPunctuation(char c)
        => c is >= '!' and <= '/' or >= ':' and <= '@' or >= '[' and <= '`' or >= '{' and <= '~';

    /// <summary>Recognises the text between `&lt;` and `&gt;` as an HTML tag, comment, declaration or processing instruction.</summary>
    internal static bool LooksLikeTag(ReadOnlySpan<char> inner)
    {
        if (inner.Length == 0) return false;
        // A comment needs at least five characters and must start with `!--` and end with `--`, as
        // in `!-- x --`. Any other `!` form needs a letter or `[` after the `!`.
        if (inner[0] == '!') return inner.Length >= 2 && (inner[1] == '-' ? inner.Length >= 5 && inner.StartsWith("!--") && inner.EndsWith("--") : char.IsAsciiLetter(inner[1]) || inner[1] == '[');
        // A processing instruction only needs a trailing `?`, as in `?xml ?`.
        if (inner[0] == '?') return inner.Length >= 2 && inner[^1] == '?';
        var i = inner[0] == '/' ? 1 : 0;
        // After an optional `/`, the tag name must start with an ASCII letter, so `<1>` and `</>`
        // are rejected.
        if (i >= inner.Length || !char.IsAsciiLetter(inner[i])) return false;
        while (i < inner.Length && (char.IsAsciiLetterOrDigit(inner[i]) || inner[i] == '-')) i++;
        // The name must end the text or be followed by whitespace or `/`. So `a href=x` and `br/`
        // pass, while `a=b` fails.
        return i == inner.Length || inner[i] is ' ' or '\t' or '\n' or '/';
    }

    /// <summary>
    /// Precondition: `inner` is non-empty, which `LooksLikeTag` guarantees before this is called.
    /// Comments, declarations and processing instructions return null, so they never take part in
    /// element pairing.
    /// </summary>
    private static string? TagName(ReadOnlySpan<char> inner, out bool closing)
    {
        closing = inner[0] == '/';
        if (inner[0] is '!' or '?') return null;
        var start = closing ? 1 : 0;
        var end = start;
        while (end < inner.Length && (char.IsAsciiLetterOrDigit(inner[end]) || inner[end] == '-')) end++;
        // The returned name excludes the leading `/` of a closing tag, so `/div` and `div` look up
        // the same stack.
        return inner[start..end].ToString();
    }

    private static int RunLength(string text, int start, char c)
    {
        var i = start;
        while (i < text.Length && text[i] == c) i++;
        // Returns 0 when the character at `start` is not `c`.
        return i - start;
    }

    /// <summary>
    /// A list node is exactly one of four things: plain text (`Text`), a finished inline
    /// (`Inline`), a delimiter placeholder (`Delimiter`), or a group (`GroupFirst`) whose `Text`
    /// holds the delimiter characters of an emphasis kept literal past the nesting limit.
    /// </summary>
    private sealed class Node
    {
        public string Text = string.Empty;
        public BitAiMarkdownInline? Inline;
        /// <summary>
        /// Head of a detached, null-terminated sublist. `Emit` prints `Text`, then the sublist,
        /// then `Text` again.
        /// </summary>
        public Node? GroupFirst;
        public Delimiter? Delimiter;
        /// <summary>How many enclosing emphasis wrappers this node was parsed inside.</summary>
        public int Depth;
        public Node? Previous, Next;
    }

    /// <summary>
    /// One emphasis or strikethrough run. `Index` grows in push order and is used for every floor
    /// comparison. `Front` and `Back` count characters consumed by pairings on the closing and
    /// opening side, so `Count` is what is still unpaired.
    /// </summary>
    private sealed class Delimiter
    {
        public required Node Node;
        public char Char;
        public int Index;
        public int Start;
        public int Length;
        public int Front;
        public int Back;
        public bool CanOpen;
        public bool CanClose;
        public bool IsTrailing;
        public bool AfterWord;
        public Delimiter? Previous, Next;

        /// <summary>
        /// For example, a `***` opener that first pairs as strong has `Back` 2, which leaves a
        /// `Count` of 1.
        /// </summary>
        public int Count => Length - Front - Back;

        /// <summary>
        /// Runs that could still open, and runs at the very end of the text, are hidden while
        /// streaming. A trailing `_` that follows a word and has nothing consumed at its front
        /// stays visible, so `snake_` at the end shows the underscore while `foo*` hides the
        /// asterisk.
        /// </summary>
        public bool HideWhileStreaming => CanOpen || IsTrailing && (Char != '_' || !AfterWord || Front > 0);
    }

    /// <summary>
    /// `LinksBefore` is a snapshot of the link count when the bracket was pushed, so closing it can
    /// tell whether a link formed inside its label. `PreviousDelimiter` marks the top of the
    /// delimiter stack at that moment and bounds emphasis resolution to the label.
    /// </summary>
    private sealed class Bracket
    {
        public required Node Node;
        public bool IsImage;
        public int LabelStart;
        public int LinksBefore;
        public Delimiter? PreviousDelimiter;
        public Bracket? Previous;
    }

    private sealed partial class Scanner
    {
        private readonly string _text;
        private readonly BitAiMarkdownOptions _options;
        private readonly bool _isComplete;
        private readonly BitAiParseContext? _context;
        /// <summary>
        /// Literal characters not yet turned into a text node. Anything added as a node must flush
        /// this first to keep the source order.
        /// </summary>
        private readonly StringBuilder _pending = new();
        /// <summary>
        /// Scratch buffer that `Emit` uses to join adjacent text and unpaired delimiter characters
        /// into one text inline.
        /// </summary>
        private readonly StringBuilder _merged = new();
        private readonly int _maxDepth;
        /// <summary>
        /// End position of the latest citation marker, which lets `[1][2]` parse as two adjacent
        /// markers.
        /// </summary>
        private int _lastCitationEnd = -1;
        private Node? _head;
        private Node? _tail;
        /// <summary>
        /// Top of the delimiter stack. Entries link backward through `Previous` and forward through
        /// `Next`.
        /// </summary>
        private Delimiter? _delimiters;
        private int _delimiterCount;
        private Bracket? _brackets;
        private int _links;
        /// <summary>
        /// Raw source text of each autolink, kept so that an autolink inside a link label can be
        /// turned back into plain text.
        /// </summary>
        private Dictionary<BitAiLinkInline, string>? _autoLinkSources;
        /// <summary>
        /// Cached position of the next `&gt;`. The value `int.MaxValue` records that there is none
        /// left.
        /// </summary>
        private int _nextAngle = -1;
        private Dictionary<int, int>? _elementEnds;
        /// <summary>
        /// Start and result of the last closing-dollar search, reused by `NextMathCloser`.
        /// </summary>
        private int _mathFrom = -1, _mathCloser;
        /// <summary>
        /// Last position seen for each backtick run length, keyed by length. Once `_ticksExhausted`
        /// is set, it lets hopeless code-span attempts return at once.
        /// </summary>
        private Dictionary<int, int>? _lastTickRun;
        private bool _ticksExhausted;

        public Scanner(string text, BitAiMarkdownOptions options, bool isComplete, BitAiParseContext? context)
        {
            _text = text;
            _options = options;
            _isComplete = isComplete;
            _context = context;
            // Values below 1 are raised to 1, so at least one level of emphasis always nests.
            _maxDepth = Math.Max(1, _options.MaxNestingDepth);
        }

        public List<BitAiMarkdownInline> Run()
        {
            var i = 0;
            while (i < _text.Length)
            {
                var c = _text[i];
                switch (c)
                {
                    // An escaped punctuation character goes straight to the text buffer, so `\*`
                    // can never form a delimiter and `\[` never opens a bracket.
                    case '\\' when i + 1 < _text.Length && IsAsciiPunctuation(_text[i + 1]):
                        _pending.Append(_text[i + 1]);
                        i += 2;
                        continue;

                    // A backslash before a line break is a hard break (CommonMark §6.12).
                    case '\\' when i + 1 < _text.Length && _text[i + 1] == '\n':
                        Add(new BitAiLineBreakInline(isHard: true));
                        i += 2;
                        continue;

                    case '`':
                        {
                            var ticks = RunLength(_text, i, '`');
                            // The whole run is handed to `TryCodeSpan`, because a closer must be a
                            // run of exactly the same length.
                            if (TryCodeSpan(i, ticks, out var end, out var code))
                            {
                                Add(new BitAiCodeInline(code));
                                i = end;
                                continue;
                            }

                            // A tick run without a closer renders literally once the input is complete;
                            // while streaming it is held back.
                            if (_isComplete) _pending.Append('`', ticks);
                            // Without a closer, the whole run is skipped rather than re-scanned
                            // tick by tick. While streaming, `` `abc `` therefore shows just
                            // `abc`.
                            i += ticks;
                            continue;
                        }

                    case '&' when TryEntity(i, out var end, out var decoded):
                        _pending.Append(decoded);
                        i = end;
                        continue;

                    case '$' when _options.Math && TryMath(i, out var end, out var expression):
                        Add(new BitAiMathInline(expression));
                        i = end;
                        continue;

                    // `![` opens an image unless the `[` starts a citation marker. In that case
                    // the `!` stays literal and the marker is parsed on the next step.
                    case '!' when i + 1 < _text.Length && _text[i + 1] == '[' && !IsCitationMarker(i + 1):
                        PushBracket("![", i + 2, isImage: true);
                        i += 2;
                        continue;

                    // Footnote references are tried before citation markers, so `[^1]` never
                    // reaches the marker check.
                    case '[' when _options.Footnotes && TryFootnoteReference(i, out var end, out var label):
                        Add(new BitAiFootnoteReferenceInline(label));
                        i = end;
                        continue;

                    case '[' when _options.CitationMarkers && TryCitationMarker(i, out var end, out var number):
                        Add(new BitAiCitationMarkerInline(number, citationId: null));
                        i = end;
                        // Recorded so that a marker directly after this one is still accepted,
                        // even though it follows a `]`.
                        _lastCitationEnd = i;
                        continue;

                    case '[':
                        // Any other `[` becomes a literal `[` node that turns into a link only if
                        // a matching `]` resolves.
                        PushBracket("[", i + 1, isImage: false);
                        i++;
                        continue;

                    case ']':
                        i = CloseBracket(i);
                        continue;

                    case '<' when TryAutoLink(i, out var end, out var url):
                        AddAutoLink(url, i, end);
                        i = end;
                        continue;

                    case '<' when _options.AllowRawHtml && TryRawHtml(i, out var end):
                        Add(new BitAiRawHtmlInline(_text[i..end]));
                        i = end;
                        continue;

                    case '~' when _options.Strikethrough:
                        {
                            var run = RunLength(_text, i, '~');

                            // Only two-tilde runs form delimiters; a stray `~` stays literal.
                            if (run == 2)
                            {
                                // Only runs of exactly two tildes become delimiters, which is why
                                // strikethrough later always consumes two characters.
                                i = PushDelimiter(i, run);
                            }
                            else
                            {
                                // While streaming, a lone `~` at the very end is held back because
                                // the next chunk may turn it into `~~`. Runs of three or more are
                                // always literal.
                                if (_isComplete || run != 1 || i + 1 < _text.Length) _pending.Append('~', run);
                                i += run;
                            }
                            continue;
                        }

                    case '*' or '_':
                        // The whole run of `*` or `_` becomes one delimiter, however long it is.
                        i = PushDelimiter(i, RunLength(_text, i, c));
                        continue;

                    case '\n':
                        {
                            // Two or more spaces before a line break, or a backslash (handled above), form a hard break.
                            Add(new BitAiLineBreakInline(_options.SoftBreaksAsHardBreaks || EndsWithHardBreak(i)));
                            i++;
                            while (i < _text.Length && _text[i] is ' ' or '\t') i++;
                            continue;
                        }

                    case 'h' or 'w' when _options.AutoLinks && TryBareUrl(i, out var end, out var url):
                        AddAutoLink(url, i, end);
                        i = end;
                        continue;
                }

                _pending.Append(c);
                i++;
            }

            // The trailing text has to become a node before emphasis resolution and `Emit` walk
            // the list.
            FlushPending();

            // Resolve the emphasis that remains once all links have been closed.
            ProcessEmphasis(null);

            var output = new List<BitAiMarkdownInline>();
            // At top level, delimiters that never paired are printed literally, or held back while
            // streaming.
            Emit(_head, null, output, true);
            return output;
        }

        private Node AddNode(Node node)
        {
            // Appends at the tail and returns the node so that callers can keep a reference to it.
            node.Previous = _tail;

            if (_tail is null)
            {
                _head = node;
            }
            else
            {
                _tail.Next = node;
            }

            _tail = node;
            return node;
        }

        /// <summary>
        /// Unlinks the node from the list but leaves the node's own `Previous` and `Next`
        /// unchanged.
        /// </summary>
        private void RemoveNode(Node node)
        {
            if (node.Previous is null)
            {
                _head = node.Next;
            }
            else
            {
                node.Previous.Next = node.Next;
            }

            if (node.Next is null)
            {
                _tail = node.Previous;
            }
            else
            {
                node.Next.Previous = node.Previous;
            }
        }

        /// <summary>Truncates the node list at <paramref name="from"/> and continues with <paramref name="replacement"/>, so that the inline a bracket parse produced replaces the construct it came from.</summary>
        private void ReplaceFrom(Node from, Node replacement)
        {
            // Every node from `from` onward, including the bracket's own literal node, leaves the
            // list. `CloseBracket` has already emitted those nodes into the link by this point.
            _tail = from.Previous;

            if (_tail is null)
            {
                _head = null;
            }
            else
            {
                _tail.Next = null;
            }

            AddNode(replacement);
        }

        private void FlushPending()
        {
            if (_pending.Length == 0) return;
            // Consecutive literal characters end up in a single text node.
            AddNode(new Node { Text = _pending.ToString() });
            _pending.Clear();
        }

        private void Add(BitAiMarkdownInline inline)
        {
            // Flushing first keeps buffered text ahead of the new inline.
            FlushPending();
            AddNode(new Node { Inline = inline });
        }

        private void AddAutoLink(string url, int start, int end)
        {
            var link = new BitAiLinkInline(url, null) { IsAutoLink = true };
            link.Inlines.Add(new BitAiTextInline(url));
            (_autoLinkSources ??= new())[link] = _text[start..end];
            Add(link);
        }

        /// <summary>Flattens the node list that emphasis resolution produced into inlines, merging adjacent text and delimiter runs that never formed an emphasis.</summary>
        private int Emit(Node? from, Node? to, List<BitAiMarkdownInline> output, bool topLevel)
        {
            // `depth` becomes the deepest `Depth` among the visited nodes. `Wrap` and
            // `CloseBracket` add one to it to enforce the nesting limit.
            var depth = 0;

            // An explicit stack replaces recursion for groups. Each entry holds where to resume,
            // the stop node to restore, and the delimiter text to print after the group.
            Stack<(Node? Next, Node? Stop, string Prefix)>? nested = null;

            var node = from;

            while (true)
            {
                // The current segment has ended, either at the list end, at `to`, or at the end of
                // a group's sublist.
                if (node is null || ReferenceEquals(node, to))
                {
                    if (nested is null || nested.Count == 0) break;

                    // A grouping node stands for its delimiter characters, its content and the
                    // same characters again.
                    var (next, stop, prefix) = nested.Pop();
                    // Returning from a group prints its delimiter text a second time, after the
                    // content.
                    node = next;
                    to = stop;
                    _merged.Append(prefix);
                    continue;
                }

                depth = Math.Max(depth, node.Depth);

                if (node.GroupFirst is { } grouped)
                {
                    _merged.Append(node.Text);
                    (nested ??= new Stack<(Node? Next, Node? Stop, string Prefix)>()).Push((node.Next, to, node.Text));
                    node = grouped;
                    // The group's sublist is null-terminated, so it has no stop node.
                    to = null;
                    continue;
                }

                if (node.Inline is { } inline)
                {
                    // Pending merged text goes out first, so it precedes the inline in the output.
                    FlushMerged(output);
                    output.Add(inline);
                }
                else if (node.Delimiter is { } delimiter)
                {
                    // While the input is still streaming, a top-level run that may yet pair is
                    // held back rather than shown literally.
                    if (!(topLevel && nested is not { Count: > 0 } && !_isComplete && delimiter.HideWhileStreaming))
                    {
                        // A delimiter is hidden only at top level, outside every group, while
                        // streaming, and when `HideWhileStreaming` holds. Otherwise its unpaired
                        // `Count` characters print as literal text.
                        _merged.Append(delimiter.Char, delimiter.Count);
                    }
                }
                else
                {
                    // Plain text nodes, including a bracket's literal `[` or `![`, merge with
                    // neighbouring text.
                    _merged.Append(node.Text);
                }

                node = node.Next;
            }

            FlushMerged(output);
            return depth;
        }

        private void FlushMerged(List<BitAiMarkdownInline> output)
        {
            if (_merged.Length == 0) return;
            output.Add(new BitAiTextInline(_merged.ToString()));
            _merged.Clear();
        }

        private int PushDelimiter(int start, int run)
        {
            var c = _text[start];
            // The start and end of the text count as a newline, which is whitespace. A run at the
            // very end therefore cannot open, and a run at the very start cannot close.
            var before = start > 0 ? _text[start - 1] : '\n';
            var after = start + run < _text.Length ? _text[start + run] : '\n';

            FlushPending();
            // The placeholder node holds the run's position in the list. The characters are
            // produced later from `Count`.
            var node = AddNode(new Node());
            // A run can open when the next character is not whitespace, and can close when the
            // previous one is not. For `_`, a letter or digit on the far side also forbids it. So
            // `a*b` can do both, while the `_` in `foo_bar` can do neither.
            var delimiter = new Delimiter
            {
                Node = node,
                Char = c,
                Index = _delimiterCount++,
                Start = start,
                Length = run,
                CanOpen = !char.IsWhiteSpace(after) && (c != '_' || !char.IsLetterOrDigit(before)),
                CanClose = !char.IsWhiteSpace(before) && (c != '_' || !char.IsLetterOrDigit(after)),
                IsTrailing = start + run == _text.Length,
                AfterWord = char.IsLetterOrDigit(before),
                Previous = _delimiters
            };

            node.Delimiter = delimiter;

            // The new delimiter becomes the top of the stack.
            if (_delimiters is not null) _delimiters.Next = delimiter;

            _delimiters = delimiter;
            return start + run;
        }

        private void RemoveDelimiter(Delimiter delimiter)
        {
            // Only the delimiter stack changes here; the run's node stays in the list and still
            // prints its leftover characters.
            if (delimiter.Previous is not null) delimiter.Previous.Next = delimiter.Next;

            if (delimiter.Next is null)
            {
                _delimiters = delimiter.Previous;
            }
            else
            {
                delimiter.Next.Previous = delimiter.Previous;
            }
        }

        /// <summary>
        /// Pops from the top while the index is above `bottom`. This works because indices grow
        /// toward the top of the stack.
        /// </summary>
        private void RemoveDelimitersAbove(int bottom)
        {
            while (_delimiters is not null && _delimiters.Index > bottom) RemoveDelimiter(_delimiters);
        }

        /// <summary>Resolves emphasis and strikethrough above <paramref name="bottom"/>, following the CommonMark delimiter algorithm.</summary>
        private void ProcessEmphasis(Delimiter? bottom)
        {
            // A floor of -1 means the whole stack is processed.
            var floor = bottom?.Index ?? -1;

            // One floor per delimiter kind, so a closer that found no opener does not make later
            // closers of the same kind search the same range again.
            Span<int> floors = stackalloc int[13];
            floors.Fill(floor);

            var opener = default(Delimiter?);

            // Walks down to the lowest delimiter above the floor. Processing then moves upward
            // through `Next`, with `opener` holding the closer currently being tried.
            for (var limit = _delimiters; limit is not null && limit.Index > floor; limit = limit.Previous) opener = limit;

            while (opener is not null)
            {
                if (!opener.CanClose)
                {
                    opener = opener.Next;
                    continue;
                }

                // For example, a `*` run of length 4 that can also open has a kind of 3 + 1 = 4.
                var k = Kind(opener);

                var candidate = opener.Previous;

                // The search goes backward toward the floor for the nearest delimiter that can
                // open and pair with this closer.
                while (candidate is not null && candidate.Index > floors[k] && !PairsAsEmphasis(candidate, opener))
                {
                    candidate = candidate.Previous;
                }

                if (candidate is null || candidate.Index <= floors[k])
                {
                    // With no opener found, later closers of the same kind will not search below
                    // this one again. A closer that cannot open is also dropped from the stack,
                    // which leaves it as literal text.
                    floors[k] = opener.Index - 1;

                    var next = opener.Next;

                    if (!opener.CanOpen) RemoveDelimiter(opener);

                    opener = next;
                    continue;
                }

                var opener2 = candidate;

                // Tildes always use two characters, because only two-tilde runs are ever pushed.
                // Otherwise two are used for strong when both runs still have at least two. For
                // `***a***`, the first pass uses 2 (strong), and the leftover single characters
                // then wrap that strong as emphasis.
                var used = opener.Char is '~' || opener2.Count >= 2 && opener.Count >= 2 ? 2 : 1;

                // The opener is consumed from its inner (back) side and the closer from its inner
                // (front) side.
                opener2.Back += used;
                opener.Front += used;

                Wrap(opener2, opener, used);

                // Delimiters between the pair can no longer match.
                while (opener.Previous is { } stale && !ReferenceEquals(stale, opener2)) RemoveDelimiter(stale);

                // A fully used opener loses both its node and its stack entry, so it prints
                // nothing.
                if (opener2.Count == 0)
                {
                    RemoveNode(opener2.Node);
                    RemoveDelimiter(opener2);
                }

                // A closer with characters left stays current, so the next loop pass pairs it with
                // an earlier opener.
                if (opener.Count == 0)
                {
                    var next = opener.Next;
                    RemoveNode(opener.Node);
                    RemoveDelimiter(opener);
                    opener = next;
                }
            }

            // Runs that CommonMark leaves unpaired get a second chance here. Whatever remains
            // above the floor is then cleared from the stack and prints literally.
            PairLooseClosers(floor);
            RemoveDelimitersAbove(floor);
        }

        /// <summary>
        /// Pairs a run that follows whitespace and precedes none, as the second <c>**</c> of
        /// <c>**bold **</c>, which CommonMark neither opens nor closes, with the nearest open run of the
        /// same character and length before it; the whitespace moves out of the span.
        /// </summary>
        private void PairLooseClosers(int floor)
        {
            var first = default(Delimiter?);
            for (var limit = _delimiters; limit is not null && limit.Index > floor; limit = limit.Previous) first = limit;

            for (var closer = first; closer is not null; closer = closer.Next)
            {
                // Only runs with one or two characters left that can neither open nor close
                // qualify. In `**bold **`, the second run follows a space and precedes the text
                // end, which counts as a newline.
                if (closer.CanOpen || closer.CanClose || closer.Count is 0 or > 2) continue;

                var opener = closer.Previous;
                while (opener is not null && opener.Index > floor && !(opener.CanOpen && opener.Char == closer.Char && opener.Count == closer.Count)) opener = opener.Previous;

                if (opener is null || opener.Index <= floor) continue;

                var used = closer.Count;
                opener.Back += used;
                closer.Front += used;

                Wrap(opener, closer, used);
                // `opener.Node.Next` is the wrapper node that `Wrap` has just inserted. If that is
                // a literal group rather than an emphasis, nothing is moved.
                MoveTrailingWhitespaceOut(opener.Node.Next!, closer.Node);

                while (closer.Previous is { } stale && !ReferenceEquals(stale, opener)) RemoveDelimiter(stale);

                RemoveNode(opener.Node);
                RemoveDelimiter(opener);
                RemoveNode(closer.Node);
                RemoveDelimiter(closer);
            }
        }

        /// <summary>Moves whitespace that trails inside an emphasis span out of it, between the span and its closer.</summary>
        private void MoveTrailingWhitespaceOut(Node span, Node closerNode)
        {
            // Only acts when the emphasis ends with a text inline.
            if (span.Inline is not BitAiEmphasisInline { Inlines.Count: > 0 } emphasis || emphasis.Inlines[^1] is not BitAiTextInline { Text: var text } last) return;

            var trimmed = text.TrimEnd();
            if (trimmed.Length == text.Length) return;

            // The whitespace node is linked by hand between the span and the closer's node.
            var node = new Node { Text = text[trimmed.Length..], Previous = span, Next = closerNode };

            if (trimmed.Length == 0)
            {
                // When the last text is all whitespace, the text inline is removed from the span
                // completely.
                emphasis.Inlines.RemoveAt(emphasis.Inlines.Count - 1);
            }
            else
            {
                last.Text = trimmed;
            }

            span.Next = node;
            closerNode.Previous = node;
        }

        /// <summary>The class of a closer for the per-kind floors: its character, whether it can also open, and its length modulo 3.</summary>
        private static int Kind(Delimiter closer)
        {
            // For example, a `_` closer of length 3 that cannot open gives 6 + 0 + 0 = 6, and
            // every `~` gives 12.
            return closer.Char switch
            {
                '*' => (closer.CanOpen ? 3 : 0) + closer.Length % 3,
                '~' => 12,
                _ => 6 + (closer.CanOpen ? 3 : 0) + closer.Length % 3,
            };
        }

        private bool PairsAsEmphasis(Delimiter opener, Delimiter closer)
        {
            if (opener.Char != closer.Char || !opener.CanOpen) return false;

            // Tildes pair regardless of run lengths.
            if (closer.Char == '~') return true;

            // This is the rule of three. If either run can both open and close, they do not pair
            // when their lengths sum to a multiple of three unless the closer's length also is
            // one. So a both-flanking `*` followed by a `**` closer (sum 3, closer 2) does not
            // pair.
            if ((opener.CanClose || closer.CanOpen) && closer.Length % 3 != 0 && (opener.Length + closer.Length) % 3 == 0) return false;

            // While streaming, a trailing closer pairs only once it is as long as the opener (up to three).
            return _isComplete || !closer.IsTrailing || closer.Count >= Math.Min(opener.Count, 3);
        }

        private void Wrap(Delimiter opener, Delimiter closer, int used)
        {
            var innerDepth = 0;
            // The deepest nesting among the nodes strictly between the pair.
            for (var node = opener.Node.Next; node is not null && !ReferenceEquals(node, closer.Node); node = node.Next) innerDepth = Math.Max(innerDepth, node.Depth);

            Node wrapper;

            // Past the nesting limit, the pair is kept as literal text around its content.
            if (innerDepth >= _maxDepth)
            {
                var emphasized = opener.Node.Next;
                var content = closer.Node.Previous;

                // This branch needs `innerDepth` at least 1, which implies at least one node
                // between the pair, so both references are non-null. Their sublist is cut loose
                // from the main list.
                emphasized!.Previous = null;
                content!.Next = null;

                // `Text` holds the characters this pairing consumed, and `Emit` prints them on
                // both sides of the content.
                wrapper = new Node { GroupFirst = emphasized, Text = new string(closer.Char, used), Depth = innerDepth };
            }
            else
            {
                // Tildes produce strikethrough. Otherwise two consumed characters mean strong, and
                // one means plain emphasis.
                BitAiMarkdownInline madeup = closer.Char == '~' ? new BitAiStrikethroughInline() : new BitAiEmphasisInline(isStrong: used == 2);
                var inlines = madeup is BitAiEmphasisInline em ? em.Inlines : ((BitAiStrikethroughInline)madeup).Inlines;

                // The content between the pair is flattened into the new inline. The rewiring
                // below then bypasses those nodes in the main list.
                Emit(opener.Node.Next, closer.Node, inlines, topLevel: false);

                // The wrapper is one level deeper than its content, which is what `innerDepth`
                // compares against `_maxDepth` at the next level out.
                wrapper = new Node { Inline = madeup, Depth = innerDepth + 1 };
            }

            wrapper.Previous = opener.Node;
            wrapper.Next = closer.Node;
            opener.Node.Next = wrapper;
            closer.Node.Previous = wrapper;
        }

        // MARK: Brackets

        private void PushBracket(string literal, int labelStart, bool isImage)
        {
            // The bracket gets its own literal node, so a `[` that never closes prints as written.
            FlushPending();

            _brackets = new Bracket
            {
                Node = AddNode(new Node { Text = literal }),
                IsImage = isImage,
                LabelStart = labelStart,
                LinksBefore = _links,
                PreviousDelimiter = _delimiters,
                Previous = _brackets
            };
        }

        private int CloseBracket(int close)
        {
            var opener = _brackets;
            // The bracket is popped whether or not a link forms, so a failed `]` does not let that
            // bracket be reused.
            if (opener is not null) _brackets = opener.Previous;

            // Without an opener, or for a link that would contain another link, the `]` stays literal.
            if (opener is null || !opener.IsImage && opener.LinksBefore != _links)
            {
                _pending.Append(']');
                return close + 1;
            }

            int end;
            string url;
            string? title;

            // The inline `(…)` form is tried first, then a reference.
            if (!(close + 1 < _text.Length && _text[close + 1] == '(' && TryLinkTail(close + 1, out end, out url, out title))
                && !TryReferenceLink(opener, close, out end, out url, out title))
            {
                // When neither form matches, the `]` is literal and the bracket's `[` node stays
                // as text.
                _pending.Append(']');
                return close + 1;
            }

            FlushPending();

            var floor = opener.PreviousDelimiter?.Index ?? -1;

            if (opener.IsImage)
            {
                // An image's alt text is the raw source slice of its label, so any delimiters
                // inside the label are simply discarded.
                RemoveDelimitersAbove(floor);
                ReplaceFrom(opener.Node, new Node { Inline = new BitAiImageInline(url, _text[opener.LabelStart..close], title) });
                return end;
            }

            // Emphasis inside the label is resolved only down to the delimiters that existed
            // before the bracket.
            ProcessEmphasis(opener.PreviousDelimiter);

            var link = new BitAiLinkInline(url, title);

            // Autolinks in the label become plain source text again before the label is emitted
            // into the link.
            UnwrapAutoLinks(opener.Node.Next);

            var depth = Emit(opener.Node.Next, null, link.Inlines, topLevel: false);
            // The link node carries the label's depth plus one, so emphasis around the link counts
            // it toward the nesting limit.
            ReplaceFrom(opener.Node, new Node { Inline = link, Depth = depth + 1 });
            // Raising the count makes every still-open non-image bracket pushed earlier reject its
            // `]`.
            _links++;
            return end;
        }

        private bool TryReferenceLink(Bracket opener, int close, out int end, out string url, out string? title)
        {
            end = close + 1;
            url = string.Empty;
            title = null;

            // Reference links resolve only when a context that resolves references is present.
            if (_context is not { ResolvesReferences: true }) return false;

            var label = _text.AsSpan(opener.LabelStart, close - opener.LabelStart);

            // Handles the full form `[text][label]` and the collapsed form `[text][]`. The second
            // label is searched within at most 1000 characters and must not contain `[`.
            if (close + 1 < _text.Length && _text[close + 1] == '[')
            {
                var second = _text.AsSpan(close + 2, Math.Min(1000, _text.Length - close - 2));
                var closing = second.IndexOf(']');
                if (closing >= 0 && second[..closing].IndexOf('[') < 0)
                {
                    // An empty or whitespace-only second label falls back to the first label.
                    if (!second[..closing].IsWhiteSpace()) label = second[..closing];
                    end = close + 2 + closing + 1;
                    // When a valid second label is present, its lookup decides the result. There
                    // is no fallback to the shortcut form.
                    return LookUp(label, ref url, ref title);
                }
            }

            // Shortcut form `[label]`, where the first label is the key and the match ends just
            // after the `]`.
            return LookUp(label, ref url, ref title);
        }

        private void UnwrapAutoLinks(Node? from)
        {
            if (_autoLinkSources is null) return;

            // Autolinks inside a link label turn back into their source text, since a link
            // cannot contain another link.
            Stack<Node?>? pending = null;

            var node = from;

            while (true)
            {
                if (node is null)
                {
                    if (pending is null || pending.Count == 0) break;
                    node = pending.Pop();
                    continue;
                }

                if (node.Inline is BitAiLinkInline { IsAutoLink: true } link)
                {
                    node.Text = _autoLinkSources![link];
                    node.Inline = null;
                }
                else if (node.Inline is { } inline)
                {
                    // Autolinks already nested inside finished emphasis or strikethrough inlines
                    // are unwrapped in their inline lists.
                    UnwrapAutoLinks(inline);
                }
                else if (node.GroupFirst is { } grouped)
                {
                    (pending ??= new()).Push(node.Next);
                    node = grouped;
                    continue;
                }

                node = node.Next;
            }
        }

        private void UnwrapAutoLinks(BitAiMarkdownInline inline)
        {
            if (inline is BitAiEmphasisInline { Inlines: var inner }) UnwrapAutoLinks(inner);
            else if (inline is BitAiStrikethroughInline { Inlines: var struck }) UnwrapAutoLinks(struck);
        }

        private void UnwrapAutoLinks(List<BitAiMarkdownInline> inlines)
        {
            for (var i = 0; i < inlines.Count; i++)
            {
                if (inlines[i] is BitAiLinkInline { IsAutoLink: true } link)
                {
                    inlines[i] = new BitAiTextInline(_autoLinkSources![link]);
                }
                else
                {
                    UnwrapAutoLinks(inlines[i]);
                }
            }
        }

        private bool TryLinkTail(int open, out int end, out string url, out string? title)
        {
            // `open` is the index of the `(` that follows `]`.
            end = open;
            url = string.Empty;
            title = null;

            var i = SkipWhitespace(open + 1);

            // The angle-bracket form ends at the first `>`. A newline or a second `<` inside
            // rejects it, and escaped punctuation is skipped.
            if (i < _text.Length && _text[i] == '<')
            {
                var urlStart = i + 1;
                i = urlStart;

                while (i < _text.Length && _text[i] != '>')
                {
                    if (_text[i] is '\n' or '<') return false;
                    if (_text[i] == '\\' && i + 1 < _text.Length && IsAsciiPunctuation(_text[i + 1])) i++;
                    i++;
                }

                // After the `>`, the text must continue with `)` or a valid title and `)`.
                if (i >= _text.Length || TryLinkEnd(i + 1, out end, out title) != true) return false;
                url = Unescape(urlStart, i);
                return true;
            }

            var start = i;
            var nested = 0;

            while (i < _text.Length)
            {
                var c = _text[i];

                if (c == '\\' && i + 1 < _text.Length && IsAsciiPunctuation(_text[i + 1]))
                {
                    i += 2;
                    continue;
                }

                // Parentheses may nest up to 32 levels; anything deeper rejects the destination.
                if (c == '(' && ++nested > 32) return false;

                if (c == ')')
                {
                    // An unbalanced `)` ends the destination.
                    if (nested-- == 0) break;
                }

                if (char.IsWhiteSpace(c))
                {
                    // A destination may continue past whitespace that is followed by neither a
                    // title nor `)`, but never past a line break.
                    if (nested == 0 && TryLinkEnd(i, out end, out title) is { } foundTitle)
                    {
                        url = Unescape(start, i);
                        return foundTitle;
                    }

                    var following = SkipWhitespace(i);
                    // Continuing past whitespace that contains a line break fails the whole link.
                    if (_text.AsSpan(i, following - i).Contains('\n')) return false;
                    i = following;
                    continue;
                }

                i++;
            }

            // Reaching the end of the text without a closing `)` means no link.
            if (i >= _text.Length) return false;

            end = i + 1;
            url = Unescape(start, i);
            return true;
        }

        private bool? TryLinkEnd(int start, out int end, out string? title)
        {
            end = start;
            title = null;

            var i = SkipWhitespace(start);
            // Null means the text ended, so the caller cannot finish the link here.
            if (i >= _text.Length) return null;
            if (_text[i] == ')')
            {
                end = i + 1;
                return true;
            }

            // A title must be separated from the destination by whitespace (CommonMark §6.7(a)).
            if (i == start || !(_text[i] is '"' or '\'' or '(')) return null;
            if (!TryTitle(i, out var titleEnd)) return null;

            var afterTitle = SkipWhitespace(titleEnd);
            // A complete title that is not followed by `)` is a definite failure, not a null.
            if (afterTitle >= _text.Length || _text[afterTitle] != ')') return false;

            // The title excludes its quotes or parentheses and has its escapes removed.
            title = Unescape(i + 1, titleEnd - 1);
            end = afterTitle + 1;
            return true;
        }

        private bool TryTitle(int start, out int end)
        {
            // A title opened with `(` closes with `)`; quote-delimited titles close with the same
            // quote.
            var closing = _text[start] == '(' ? ')' : _text[start];

            for (var i = start + 1; i < _text.Length; i++)
            {
                var c = _text[i];
                if (c == '\\' && i + 1 < _text.Length && IsAsciiPunctuation(_text[i + 1]))
                {
                    i++;
                }
                else if (c == closing)
                {
                    end = i + 1;
                    return true;
                }
                else if (c == '(' && closing == ')')
                {
                    // An unescaped `(` inside a parenthesised title rejects it.
                    break;
                }
            }

            end = start;
            return false;
        }

        private string Unescape(int start, int end)
        {
            var slice = _text.AsSpan(start, end - start);
            // Without any backslash, the slice is returned unchanged.
            if (!slice.Contains('\\')) return slice.ToString();

            var builder = new StringBuilder(slice.Length);
            for (var i = 0; i < slice.Length; i++)
            {
                // A backslash is dropped only before ASCII punctuation, so `\a` keeps its
                // backslash.
                if (slice[i] == '\\' && i + 1 < slice.Length && IsAsciiPunctuation(slice[i + 1])) i++;
                builder.Append(slice[i]);
            }
            return builder.ToString();
        }

        private int SkipWhitespace(int i)
        {
            while (i < _text.Length && _text[i] is ' ' or '\t' or '\n') i++;
            return i;
        }

        private bool EndsWithHardBreak(int newline)
        {
            var spaces = 0;
            // For example, `a  \n` has two spaces before the newline, which makes a hard break.
            for (var i = newline - 1; i >= 0 && _text[i] == ' '; i--) spaces++;
            return spaces >= 2;
        }

        private bool TryCodeSpan(int start, int ticks, out int end, out string code)
        {
            end = start;
            code = string.Empty;

            // A closer is the first run of exactly the same length (CommonMark §6.1). The last
            // position of each run length is remembered, so once a scan has reached the end
            // without a match, later attempts only scan where a run of that length follows.
            if (_ticksExhausted)
            {
                // After one scan has reached the end without a match, an attempt proceeds only if
                // a run of this exact length was seen after `start`.
                if (_lastTickRun is null || !_lastTickRun.TryGetValue(ticks, out var where) || where <= start) return false;
            }

            var i = start + ticks;

            while ((i = _text.IndexOf('`', i)) >= 0)
            {
                var run = RunLength(_text, i, '`');
                var runs = _lastTickRun ??= new Dictionary<int, int>();
                // Each run length keeps its largest position seen, which is what the exhausted
                // check compares with `start`.
                if (!runs.TryGetValue(run, out var last) || last < i) runs[run] = i;

                if (run == ticks)
                {
                    var content = _text.AsSpan(start + ticks, i - (start + ticks));

                    // One space is stripped from each side when both ends have one, so ``` `` `a`
                    // `` ``` yields `` `a` ``.
                    if (content.Length > 1 && content[0] == ' ' && content[^1] == ' ') content = content[1..^1];

                    // Line breaks inside a code span become spaces.
                    code = content.ToString().Replace('\n', ' ');
                    end = i + run;
                    return true;
                }

                i += run;
            }

            // This scan ran to the end, so the recorded positions now cover the rest of the text
            // for every run length.
            _ticksExhausted = true;
            return false;
        }

        /// <summary>Parses `$...$` as inline math, leaving prices and other prose around a dollar sign alone.</summary>
        private bool TryMath(int start, out int end, out string expression)
        {
            end = start;
            expression = string.Empty;

            // The opening `$` must be followed by a non-space character other than `$`, so `$$`
            // and `$ ` never open inline math here.
            if (start + 1 >= _text.Length || _text[start + 1] is '\n' or ' ' or '$') return false;

            // A dollar sign followed by an amount is a price, not math.
            if (IsPrice(start + 1)) return false;

            // The search starts two characters on, so the expression has at least one character.
            // For `$x$`, the closer is found at index 2 and the expression is `x`.
            var closer = NextMathCloser(start + 2);

            // A closer search that stops at a newline or the end of the text means no math.
            if (closer >= _text.Length || _text[closer] is not '$') return false;

            expression = _text[(start + 1)..closer];
            end = closer + 1;
            return true;
        }

        /// <summary>The nearest closing dollar at or after <paramref name="from"/> on the same line, cached so that lookups within an already scanned range are not repeated.</summary>
        private int NextMathCloser(int from)
        {
            // No closer lies between `_mathFrom` and `_mathCloser`, so any `from` inside that
            // range has the same answer.
            if (_mathFrom >= 0 && _mathFrom <= from && from <= _mathCloser) return _mathCloser;

            var closer = from;

            while (closer < _text.Length && _text[closer] is not '\n' && !IsMathCloser(closer)) closer++;

            _mathFrom = from;
            _mathCloser = closer;

            return closer;
        }

        private bool IsPrice(int i)
        {
            if (!char.IsAsciiDigit(_text[i])) return false;

            while (i < _text.Length && (char.IsAsciiDigit(_text[i]) || _text[i] is ',' or '.')) i++;

            // For example, in `$5 and $6`, the `5` is followed by a space and counts as a price,
            // while `$5x$` does not.
            return i >= _text.Length || char.IsWhiteSpace(_text[i]) || _text[i] is '!' or ')' or ':' or ';' or '?';
        }

        /// <summary>
        /// A closing `$` must not follow a backslash or whitespace and must not precede a digit.
        /// `i` is at least 1, because the search starts two past the opener.
        /// </summary>
        private bool IsMathCloser(int i)
            => _text[i] is '$' && _text[i - 1] != '\\' && !char.IsWhiteSpace(_text[i - 1]) && (i + 1 >= _text.Length || !char.IsAsciiDigit(_text[i + 1]));

        private bool IsCitationMarker(int start)
        {
            return _options.CitationMarkers && TryCitationMarker(start, out _, out _);
        }

        private bool TryCitationMarker(int start, out int end, out int number)
        {
            end = start;
            number = 0;

            // A marker right after a word, or after a bracket that is not itself a marker, is prose.
            if (start > 0 && (char.IsLetterOrDigit(_text[start - 1]) || (_text[start - 1] == ']' && _lastCitationEnd != start))) return false;

            var i = start + 1;
            var digits = 0;

            while (i < _text.Length && char.IsAsciiDigit(_text[i]))
            {
                i++;
                digits++;
            }

            // Only one to four digits are accepted, so `int.Parse` below cannot overflow.
            if (digits == 0 || digits > 4 || i >= _text.Length || _text[i] != ']') return false;

            // Followed by `(`, the bracket is a link, not a marker.
            if (i + 1 < _text.Length && _text[i + 1] == '(') return false;

            // A reference definition with this label takes precedence over the marker.
            if (_context is not null && _context.TryGetLink(_text.AsSpan((start + 1)..i), out _)) return false;

            // For example, `[12]` yields 12 and ends just after the `]`.
            number = int.Parse(_text.AsSpan((start + 1)..i), CultureInfo.InvariantCulture);
            end = i + 1;
            return true;
        }

        private bool TryFootnoteReference(int start, out int end, out string label)
        {
            end = start;
            label = string.Empty;

            // Footnote references need a context that resolves references, and a label that names
            // an existing footnote.
            if (_context is not { ResolvesReferences: true }) return false;
            if (start + 2 >= _text.Length || _text[start + 1] != '^') return false;

            var i = start + 2;

            while (i < _text.Length && i - start - 2 <= 999 && _text[i] is not (' ' or '\t' or '\n' or '[' or ']')) i++;

            // The label must be non-empty and closed by `]` before any whitespace or `[`.
            if (i == start + 2 || i >= _text.Length || _text[i] != ']') return false;

            var key = _text.AsSpan(start + 2, i - start - 2);

            // `[^n]` that names no definition stays prose.
            if (!_context.HasFootnote(key)) return false;

            label = key.ToString();
            end = i + 1;
            return true;
        }

        private bool TryEntity(int start, out int end, out string decoded)
        {
            end = start;
            decoded = string.Empty;

            var i = start + 1;
            if (i >= _text.Length) return false;

            if (_text[i] == '#')
            {
                i++;
                // `&#x` or `&#X` selects hex with at most six digits; decimal allows at most
                // seven.
                var hex = i < _text.Length && _text[i] is 'x' or 'X';
                if (hex) i++;

                var digitsStart = i;
                var maxDigits = hex ? 6 : 7;

                while (i < _text.Length && i - digitsStart <= maxDigits && (hex ? char.IsAsciiHexDigit(_text[i]) : char.IsAsciiDigit(_text[i]))) i++;

                var digits = i - digitsStart;
                if (digits == 0 || digits > maxDigits || i >= _text.Length || _text[i] != ';') return false;

                var code = int.Parse(_text.AsSpan(digitsStart, digits), hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture);

                // Zero, values past U+10FFFF and surrogate code points become U+FFFD. For example,
                // `&#x41;` decodes to `A`.
                decoded = code is 0 or > 0x10FFFF or >= 0xD800 and <= 0xDFFF ? "\uFFFD" : char.ConvertFromUtf32(code);
                end = i + 1;
                return true;
            }

            var nameStart = i;
            while (i < _text.Length && i - nameStart < 32 && char.IsAsciiLetterOrDigit(_text[i])) i++;

            // A named entity needs at least two letters or digits before its `;`.
            if (i - nameStart < 2 || i >= _text.Length || _text[i] != ';') return false;

            var entity = _text[start..(i + 1)];
            decoded = WebUtility.HtmlDecode(entity);
            // `WebUtility.HtmlDecode` returns an unknown name unchanged, and such an entity stays
            // literal.
            if (decoded == entity) return false;

            end = i + 1;
            return true;
        }

        private int NextAngleClose(int from)
        {
            // The cached `>` is still valid while it lies at or after `from`, because nothing lies
            // between the earlier start and it.
            if (_nextAngle < from)
            {
                var found = _text.IndexOf('>', from);
                _nextAngle = found < 0 ? int.MaxValue : found;
            }

            return _nextAngle == int.MaxValue ? -1 : _nextAngle;
        }

        private bool TryAutoLink(int start, out int end, out string url)
        {
            end = start;
            url = string.Empty;

            var close = NextAngleClose(start + 1);
            // Rejects text with no `>` at all and the empty `<>`.
            if (close <= start + 1) return false;

            var inner = _text.AsSpan(start + 1, close - start - 1);
            foreach (var ch in inner) if (char.IsWhiteSpace(ch) || ch == '<') return false;

            if (inner.Contains(':')) url = inner.ToString();
            else if (inner.Contains('@')) url = "mailto:" + inner.ToString();
            else return false;

            end = close + 1;
            return true;
        }

        private bool TryRawHtml(int start, out int end)
        {
            end = start;

            var close = NextAngleClose(start + 1);
            if (close < 0 || !LooksLikeTag(_text.AsSpan(start + 1, close - start - 1))) return false;

            // With a closing tag in the text, the whole element renders
            // (`<div>anything with &amp; here</div>`); otherwise only the tag itself does.
            var elementEnd = ElementEnd(start);
            // A paired element becomes one raw HTML inline up to its closing tag's `>`. Otherwise
            // only the tag itself is used.
            end = elementEnd > 0 ? elementEnd : close + 1;
            return true;
        }

        /// <summary>The end of the element opened at <paramref name="start"/>: its tag plus content to
        /// the matching closing tag. Tag endings and partners are resolved once, in a linear pre-pass.</summary>
        private int ElementEnd(int start)
        {
            // The pairing map is built on the first raw HTML attempt and then reused.
            _elementEnds ??= PairTags();
            return _elementEnds.TryGetValue(start, out var end) ? end : -1;
        }

        /// <summary>Resolves, in one pass, which elements have a closing partner and where each tag ends.</summary>
        private Dictionary<int, int> PairTags()
        {
            // Maps the `<` of each opening tag to the index just past the `>` of its matching
            // closing tag.
            var pairs = new Dictionary<int, int>();
            Dictionary<string, Stack<int>>? open = null;

            var tagEnd = -1;
            var angle = _text.IndexOf('<');

            while (angle >= 0)
            {
                if (!IsEscaped(angle))
                {
                    // The previous `>` is reused while it still lies after this `<`.
                    if (tagEnd <= angle) tagEnd = _text.IndexOf('>', angle + 1);
                    // No `>` after this point means no further tags can be found, so the pass
                    // stops.
                    if (tagEnd < 0) break;

                    var inner = _text.AsSpan(angle + 1, tagEnd - angle - 1);

                    if (LooksLikeTag(inner))
                    {
                        if (TagName(inner, out var closing) is { } name)
                        {
                            if (closing)
                            {
                                // Innermost opener first, so `<div><div>x</div></div>` pairs each outward.
                                if (open is not null && open.TryGetValue(name, out var starts) && starts.Count > 0) pairs[starts.Pop()] = tagEnd + 1;
                            }
                            else if (inner[^1] != '/' && !VoidElements.Contains(name))
                            {
                                open ??= new Dictionary<string, Stack<int>>(StringComparer.OrdinalIgnoreCase);
                                if (!open.TryGetValue(name, out var stack)) open[name] = stack = new Stack<int>();
                                stack.Push(angle);
                            }
                        }

                        // Scanning resumes after this tag's `>`. A `<` that is not a tag advances
                        // by only one character.
                        angle = tagEnd;
                    }
                }

                angle = _text.IndexOf('<', angle + 1);
            }

            return pairs;
        }

        private bool IsEscaped(int position)
        {
            var slashes = 0;
            for (var i = position - 1; i >= 0 && _text[i] == '\\'; i--) slashes++;
            // An odd count of preceding backslashes escapes the character; `\\<` is not escaped.
            return slashes % 2 == 1;
        }

        private bool TryBareUrl(int start, out int end, out string url)
        {
            end = start;
            url = string.Empty;

            // Word and path characters cannot precede a bare link.
            if (start > 0 && (char.IsLetterOrDigit(_text[start - 1]) || _text[start - 1] is '.' or '/' or '@')) return false;

            var tail = _text.AsSpan(start);

            var prefix = 0;

            if (tail.StartsWith("https://")) prefix = 8;
            else if (tail.StartsWith("http://")) prefix = 7;
            else if (tail.StartsWith("www.")) prefix = 4;
            else return false;

            // Inside an open bracket, `]` ends the URL so that the bracket can close.
            var closed = _brackets is not null;
            var balance = 0;
            var i = start + prefix;

            while (i < _text.Length)
            {
                var c = _text[i];

                // Whitespace, quotes, angle brackets and backticks always end the URL.
                if (char.IsWhiteSpace(c) || c is '"' or '<' or '>' or '`' || c == ']' && closed) break;

                if (c == '(') balance++;
                else if (c == ')') balance--;

                i++;
            }

            // Trailing punctuation is prose, and a closing paren is only trimmed when it
            // has no opener of its own (`https://en.wikipedia.org/wiki/X_(ML)).`).
            while (i > start + prefix)
            {
                var c = _text[i - 1];

                // Trailing punctuation, including emphasis and strikethrough characters, is handed
                // back to the prose.
                if (c is '.' or ',' or ':' or ';' or '!' or '?' or '*' or '_' or '~' or ']') i--;
                else if (c == ')' && balance < 0)
                {
                    balance++;
                    i--;
                }
                else break;
            }

            // A bare prefix with nothing after it is not a link.
            if (i <= start + prefix) return false;

            var raw = _text[start..i];
            url = raw.StartsWith("www.", StringComparison.Ordinal) ? "https://" + raw : raw;
            end = i;
            return true;
        }

        private bool LookUp(ReadOnlySpan<char> key, ref string destination, ref string? name)
        {
            // Keys longer than 999 characters are not looked up. Callers reach this only after
            // checking that a context exists.
            if (key.Length > 999 || !_context!.TryGetLink(key, out var definition)) return false;

            destination = definition.Url;
            name = definition.Title;
            return true;
        }
    }
}
