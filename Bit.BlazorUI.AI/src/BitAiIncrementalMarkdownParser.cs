/*
 * Re-parses a growing markdown text on each call while reusing the blocks already settled at its
 * front. Each call scans newly completed lines for blank lines whose following line cannot
 * continue an earlier block, and queues those line starts as candidates. It then parses only the
 * text after the settled prefix. Tail blocks that come before the latest candidate on which a tail
 * block starts exactly are committed to the settled list. The settled blocks, the length of text
 * they cover and their heading ids persist between calls. A text that does not extend the previous
 * one clears them all, and a definition seen anywhere switches to whole-text parsing until Reset.
 */
namespace Bit.BlazorUI;

public sealed class BitAiIncrementalMarkdownParser
{
    private readonly BitAiMarkdownOptions _options;
    /// <summary>
    /// Committed blocks, returned in order ahead of the freshly parsed tail on every call.
    /// </summary>
    private readonly List<BitAiMarkdownBlock> _stable = [];
    /// <summary>
    /// Reused buffer that receives the tail-relative offset at which each tail block starts.
    /// </summary>
    private readonly List<int> _blockStarts = [];
    /// <summary>
    /// Absolute offsets in _source of line starts that follow a blank line and cannot continue an
    /// earlier block, in ascending order.
    /// </summary>
    private readonly Queue<int> _candidates = [];
    /// <summary>
    /// Ids of headings inside _stable, handed to each tail parse so a heading in the tail cannot
    /// take one of them.
    /// </summary>
    private readonly HashSet<string> _stableHeadingIds = new(StringComparer.Ordinal);

    private string _source = string.Empty;
    /// <summary>
    /// Count of leading characters of _source covered by _stable; the tail parse starts at this
    /// offset.
    /// </summary>
    private int _stableLength;
    /// <summary>
    /// Offset at which the next scan resumes; it always sits at a line start.
    /// </summary>
    private int _scanned;
    /// <summary>
    /// Last offset queued, so that one line preceded by several blank lines is queued only once.
    /// </summary>
    private int _lastCandidate;
    private bool _hasDefinitions;

    public BitAiIncrementalMarkdownParser(BitAiMarkdownOptions? options = null)
        => _options = options ?? BitAiMarkdownOptions.Default;

    public BitAiMarkdownDocument Parse(string source, bool isComplete = false)
    {
        source ??= string.Empty;
        // An edited or shorter text, for example "ac" after "ab", invalidates every settled block,
        // so all state is cleared before the new text is used.
        if (!source.StartsWith(_source, StringComparison.Ordinal)) Reset();
        _source = source;
        if (_hasDefinitions) return BitAiMarkdownParser.Parse(source, _options, isComplete);

        ScanForCandidates();
        var document = new BitAiMarkdownDocument { IsOpen = !isComplete };
        // When the settled blocks cover the whole text there is no tail to parse.
        if (_stableLength < source.Length)
        {
            _blockStarts.Clear();
            var isFirstTail = _stableLength == 0;
            // The tail is parsed as a text of its own, so the offsets that come back in
            // _blockStarts are relative to _stableLength.
            var tail = BitAiMarkdownParser.Parse(source[_stableLength..], _options, isComplete, _blockStarts, _stableHeadingIds, out var rolledBack);
            if (rolledBack)
            {
                // A definition turned out to be in effect: fall back to whole-document
                // parsing permanently so that output never depends on chunk boundaries.
                _hasDefinitions = true;
                _stable.Clear(); _candidates.Clear(); _stableHeadingIds.Clear(); _stableLength = 0;
                // With nothing settled the tail was the whole text, and its result already
                // resolves the definitions, so no second parse is needed.
                return isFirstTail ? tail : BitAiMarkdownParser.Parse(source, _options, isComplete);
            }
            // Blocks moved into _stable here are returned through _stable, and only the remaining
            // tail blocks are appended after them.
            var promoted = PromoteStableBlocks(tail.Blocks);
            document.Blocks.AddRange(_stable);
            document.Blocks.AddRange(tail.Blocks.GetRange(promoted, tail.Blocks.Count - promoted));
        }
        else document.Blocks.AddRange(_stable);
        return document;
    }

    public void Reset()
    {
        _stable.Clear();
        _candidates.Clear();
        _stableHeadingIds.Clear();
        _source = string.Empty;
        _stableLength = 0;
        _scanned = 0;
        _lastCandidate = 0;
        _hasDefinitions = false;
    }

    private void ScanForCandidates()
    {
        var source = _source;
        var index = _scanned;
        while (index < source.Length)
        {
            var end = source.IndexOf('\n', index);
            if (end < 0) break;
            var next = end + 1;
            if (source.AsSpan(index, end - index).IsWhiteSpace())
            {
                // Null means the line after the blank cannot be judged yet; the scan stops without
                // moving _scanned, so this blank line is read again on the next call.
                var safe = IsSafeAfterBlank(source, next, out var lineStart);
                if (safe is null) break;
                // Example "a\n\n\nb\n": the blanks at 2 and 3 both point to line start 4, which is
                // queued once because the second time 4 is not above _lastCandidate.
                if (safe.Value && lineStart > _lastCandidate)
                {
                    _candidates.Enqueue(lineStart);
                    _lastCandidate = lineStart;
                }
            }
            index = next;
        }
        _scanned = index;
    }

    private int PromoteStableBlocks(List<BitAiMarkdownBlock> tail)
    {
        var promoted = 0;
        var promotedLength = 0;
        var start = 0;
        // Candidates can only be matched to blocks through their recorded starts, so pending
        // candidates are dropped when the two counts disagree.
        if (_blockStarts.Count != tail.Count) _candidates.Clear();
        // Every queued candidate is dequeued; the last one that lands exactly on a tail block
        // start decides the cut. Example "# A\n\nText\n": starts [0, 5], candidate 5 matches block
        // 1, so the heading is committed and _stableLength becomes 5.
        while (_candidates.TryDequeue(out var candidate))
        {
            var offset = candidate - _stableLength;
            while (start < _blockStarts.Count && _blockStarts[start] < offset) start++;
            if (start >= _blockStarts.Count) continue;
            if (_blockStarts[start] != offset) continue;
            promoted = start;
            promotedLength = offset;
        }
        // A match on the first tail block also gives zero, since nothing lies before it to commit.
        if (promoted == 0) return 0;
        var committed = tail.GetRange(0, promoted);
        _stable.AddRange(committed);
        // promotedLength is relative to the old tail start, so the sum is the absolute offset of
        // the first unsettled block.
        _stableLength += promotedLength;
        CollectHeadingIds(committed);
        return promoted;
    }

    private void CollectHeadingIds(List<BitAiMarkdownBlock> blocks)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case BitAiHeadingBlock heading when heading.Id is not null:
                    _stableHeadingIds.Add(heading.Id);
                    break;
                case BitAiQuoteBlock quote:
                    CollectHeadingIds(quote.Blocks);
                    break;
                case BitAiListBlock list:
                    foreach (var item in list.Items) CollectHeadingIds(item.Blocks);
                    break;
            }
        }
    }

    /// <summary>
    /// Inspects the line at <paramref name="position"/>. Returns false when it starts a
    /// context that can extend a block across the blank (indentation, quote, list, or table),
    /// null when more buffered input is needed, and true when blank lines are safe.
    /// </summary>
    private static bool? IsSafeAfterBlank(string source, int position, out int lineStart)
    {
        var index = position;
        while (index < source.Length)
        {
            var end = source.IndexOf('\n', index);
            var complete = end >= 0;
            lineStart = index;
            var line = source.AsSpan(index, (complete ? end : source.Length) - index).TrimEnd('\r');
            if (line.IsWhiteSpace())
            {
                if (!complete) return null;
                index = end + 1;
                continue;
            }
            // Indentation, '>', '|' or a list marker after a blank can keep a code block, quote,
            // table or list going, so a cut here is not allowed.
            if (line[0] is '\t' or ' ' or '>' or '|' || StartsListItem(line)) return false;
            // An unfinished line that opens with a digit or '*', '+' or '-' may still become a
            // list marker, for example "1" becoming "1. x", so it stays undecided.
            return complete || !(char.IsAsciiDigit(line[0]) || line[0] is '*' or '+' or '-') ? true : null;
        }
        lineStart = position;
        return null;
    }

    private static bool StartsListItem(ReadOnlySpan<char> line)
    {
        if (line.Length >= 2 && line[0] is '*' or '+' or '-' && line[1] is '\t' or ' ') return true;
        int digits = 0;
        for (; digits < line.Length && char.IsAsciiDigit(line[digits]); digits++) { }
        return digits > 0 && digits + 1 < line.Length && line[digits] is ')' or '.' && line[digits + 1] is '\t' or ' ';
    }
}
