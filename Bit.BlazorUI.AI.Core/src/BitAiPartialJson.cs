using System.Text;
using System.Globalization;
using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>
/// Tiny, dependency-free JSON helper for models that stream tool arguments as an
/// object before the argument text is complete.
/// </summary>
public static class BitAiPartialJson
{
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Parses a complete JSON value. Comments and trailing commas are allowed.
    /// Returns <see langword="null"/> for incomplete input.
    /// </summary>
    public static JsonElement? TryParseComplete(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json, DocumentOptions);
            // Clone detaches the element from the pooled document, which the using declaration
            // disposes on return.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            // Defensive: some runtimes can surface malformed-input problems with this exception type.
            return null;
        }
    }

    /// <summary>
    /// Parses exact complete JSON first, then the longest repaired object or array prefix.
    /// The repair is intentionally conservative: it does not invent scalar values.
    /// </summary>
    public static JsonElement? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        // Complete input parses as is, so repair runs only on a strict prefix and never rewrites
        // valid JSON.
        var complete = TryParseComplete(json);
        if (complete.HasValue)
            return complete;

        return TryParseComplete(Repair(json));
    }

    /// <summary>
    /// Returns the longest syntactically repairable prefix from a provider's in-progress
    /// tool arguments. It never fabricates data: partial scalars are closed only when they
    /// are already valid standalone values.
    /// </summary>
    public static string? Repair(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        // One frame per open container; its count is the depth that Close later balances with
        // brackets.
        var stack = new List<Frame>(capacity: 8);
        var lastGood = -1;
        var lastGoodDepth = 0;
        void MarkComplete(int position, int depth) { lastGood = position; lastGoodDepth = depth; }
        var inString = false;
        var stringIsKey = false;
        var i = 0;

        while (i < json.Length)
        {
            var c = json[i];
            if (inString)
            {
                if (c == '\\')
                {
                    // Skipping two characters steps over the escaped character, so an escaped
                    // quote never ends the string.
                    i += 2; // Orphaned trailing escapes are removed from the repaired tail.
                    continue;
                }
                if (c == '"')
                {
                    inString = false;
                    i++;
                    // A key is never a useful schema prefix; the value that follows it is.
                    if (!stringIsKey)
                        MarkComplete(i, stack.Count);
                    continue;
                }
                i++;
                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    // A string is a key only inside an object before its colon; array elements and
                    // values after a colon are values.
                    stringIsKey = stack.Count > 0 && stack[^1].IsObject && !stack[^1].AfterColon;
                    i++;
                    break;
                case '{' or '[':
                    stack.Add(new Frame(IsObject: c == '{', AfterColon: false));
                    i++;
                    // `[` and `{` are the shortest valid prefix of a container value.
                    // Mark them immediately: `{"value":[` must repair to `{"value":[]}`,
                    // and `{` is always better than falling back to the preceding value.
                    MarkComplete(i, stack.Count);
                    break;
                case ']' or '}':
                    // A stray closer with no open frame is consumed without underflowing the
                    // stack.
                    if (stack.Count > 0)
                        stack.RemoveAt(stack.Count - 1);
                    i++;
                    MarkComplete(i, stack.Count);
                    break;
                case ':':
                    if (stack.Count > 0)
                        stack[^1] = stack[^1] with { AfterColon = true };
                    i++;
                    break;
                case ',':
                    if (stack.Count > 0)
                        stack[^1] = stack[^1] with { AfterColon = false };
                    i++;
                    break;
                case '\t' or '\n' or '\r' or ' ':
                    i++;
                    break;
                default:
                    var tokenStart = i;
                    while (i < json.Length && !IsDelimiter(json[i]))
                        i++;
                    var token = json.AsSpan(tokenStart, i - tokenStart);
                    // A token followed by a delimiter is finished. A token that ends at input EOF
                    // may still be streaming (`nul`, `123e`), so it counts only when it is already
                    // a valid complete standalone primitive.
                    if (i < json.Length || IsCompleteScalar(token))
                        MarkComplete(i, stack.Count);
                    break;
            }
        }

        // An open value string keeps its text and is closed in place; an open key falls back to
        // the last complete position.
        if (inString && !stringIsKey)
            return Close(TrimDanglingEscape(json.AsSpan()), stack, stack.Count, closeString: true);

        if (lastGood < 0)
            return null;

        // Example: `{"a":[1,` with lastGood after `1` at depth 2 yields `{"a":[1]}`; the trailing
        // comma is dropped.
        return Close(json.AsSpan(0, lastGood), stack, lastGoodDepth, closeString: false);

    }

    private static string Close(ReadOnlySpan<char> text, List<Frame> frames, int depth, bool closeString)
    {
        var sb = new StringBuilder(text.Length + depth + 1);
        sb.Append(text);
        if (closeString)
            sb.Append('"');
        // Frames close innermost first; frames above depth were opened after lastGood and are
        // absent from the cut text.
        for (int i = depth - 1; i >= 0; i--)
            sb.Append(frames[i].IsObject ? '}' : ']');
        return sb.ToString();
    }

    private static ReadOnlySpan<char> TrimDanglingEscape(ReadOnlySpan<char> text)
    {
        // Remove exactly one unmatched trailing backslash escape. An even run is escaped data.
        if (text.Length > 0 && IsEscapeStart(text, text.Length - 1))
            text = text[..^1];
        // Remove one trailing partial `\uXXXX` start (`\u`, `\u5`, `\u5a`, `\u5ab`).
        for (var used = 2; used <= 5 && used <= text.Length; used++)
        {
            var start = text.Length - used;
            if (text[start + 1] == 'u' && IsEscapeStart(text, start))
            {
                text = text[..start];
                break;
            }
        }
        // Drop a completed high surrogate escape (`\ud83d`) whose low half has not arrived yet;
        // closing the string after it would leave a lone surrogate.
        if (text.Length >= 6 &&
            text[^5] == 'u' &&
            IsEscapeStart(text, text.Length - 6) &&
            ushort.TryParse(text[^4..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var unit) &&
            char.IsHighSurrogate((char)unit))
        {
            text = text[..^6];
        }
        // A complete lone high surrogate can appear as raw text from an already decoded stream
        // prefix. Its appended repair quote would form a well-escaped but still invalid string.
        else if (text.Length > 0 && char.IsHighSurrogate(text[^1]))
        {
            text = text[..^1];
        }
        return text;
    }

    private static bool IsEscapeStart(ReadOnlySpan<char> text, int index)
    {
        if (text[index] != '\\')
            return false;
        var backslashes = 0;
        for (var i = index - 1; i >= 0 && text[i] == '\\'; i--)
            backslashes++;
        // An even count of preceding backslashes means they pair with each other, leaving this one
        // to start an escape.
        return backslashes % 2 == 0;
    }

    /// <summary>
    /// `{`, `[` and `-` are not delimiters, so a bare scalar token runs until whitespace, a quote
    /// or punctuation.
    /// </summary>
    private static bool IsDelimiter(char c) => c is '\t' or '\n' or '\r' or ' ' or '"' or ',' or ':' or ']' or '}';

    private static bool IsCompleteScalar(ReadOnlySpan<char> token)
    {
        if (token.IsEmpty)
            return false;
        if (token.SequenceEqual("true") || token.SequenceEqual("false") || token.SequenceEqual("null"))
            return true;
        return IsJsonNumber(token);
    }

    private static bool IsJsonNumber(ReadOnlySpan<char> token)
    {
        var i = 0;
        if (token[i] == '-')
            i++;
        if (i >= token.Length || !char.IsAsciiDigit(token[i]))
            return false;
        // JSON forbids leading zeros, so a single `0` ends the integer part; `012` then fails the
        // final length check.
        if (token[i] == '0')
            i++;
        else
            while (i < token.Length && char.IsAsciiDigit(token[i]))
                i++;

        if (i < token.Length && token[i] == '.')
        {
            i++;
            var fractionStart = i;
            while (i < token.Length && char.IsAsciiDigit(token[i]))
                i++;
            // A dot without digits such as `1.` is incomplete, so it must not be closed as a
            // number.
            if (i == fractionStart)
                return false;
        }

        if (i < token.Length && token[i] is 'E' or 'e')
        {
            i++;
            if (i < token.Length && token[i] is '+' or '-')
                i++;
            var exponentStart = i;
            while (i < token.Length && char.IsAsciiDigit(token[i]))
                i++;
            // An exponent marker needs at least one digit: `1e` and `1e+` are rejected while `1e5`
            // passes.
            if (i == exponentStart)
                return false;
        }

        return i == token.Length;
    }

    private readonly record struct Frame(bool IsObject, bool AfterColon);
}
