/*
 * Highlight turns source text into a flat list of tokens, each a kind plus a start offset and
 * length into the text, using the language definition the registry returns. Diff code is
 * classified line by line, markup goes through a tag scanner, and any other language goes through
 * a general scanner. At each position the general scanner tries a fixed sequence of recognizers,
 * and the first one that matches consumes its text. Every scanner moves forward through the text
 * and appends tokens as it goes. Whitespace, text between markup tags and unrecognized characters
 * get no token, while words the general scanner cannot classify get an explicit Plain token.
 */
namespace Bit.BlazorUI;

public static class BitAiSyntaxHighlighter
{
    /// <summary>
    /// Returns an empty list rather than null both for empty code and for a language the registry
    /// returns no definition for, so neither case gets any highlighting.
    /// </summary>
    public static IReadOnlyList<BitAiCodeToken> Highlight(string code, string language)
    {
        if (string.IsNullOrEmpty(code))
        {
            return [];
        }

        var definition = BitAiLanguageRegistry.Find(language);

        if (definition is null)
        {
            return [];
        }

        // The capacity assumes about one token per eight characters with a floor of eight, so 400
        // characters of code start with room for 50 tokens.
        var tokens = new List<BitAiCodeToken>(Math.Max(8, code.Length / 8));

        // The diff check comes first and looks at the definition's Id, so a diff definition is
        // classified by lines whatever its IsMarkup flag says.
        if (definition.Id is "diff")
        {
            ScanDiff(code, tokens);
        }
        else if (definition.IsMarkup)
        {
            ScanMarkup(code, definition, tokens);
        }
        else
        {
            ScanGeneral(code, definition, tokens);
        }

        return tokens;
    }

    private static void ScanGeneral(string code, BitAiLanguageDefinition language, List<BitAiCodeToken> tokens)
    {
        // The comparison is chosen once and passed down, so the constant, keyword, type and
        // parameter lookups all follow the language's case rule.
        var comparison = language.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var index = 0;

        while (index < code.Length)
        {
            var character = code[index];

            if (char.IsWhiteSpace(character))
            {
                index++;
                continue;
            }

            // Each successful recognizer moves index past what it consumed. Because the whole
            // url(...) argument is consumed here, quotes or comment markers inside it are never
            // seen by the later checks.
            if (language.UrlFunctions
                && TryUrlFunction(code, index, tokens, out var urlFunctionEnd))
            {
                index = urlFunctionEnd;
                continue;
            }

            // Comments are tried before strings, numbers and operators, so a marker such as `//`
            // is taken as a comment rather than as a run of operator characters.
            if (TryLineComment(code, index, language, out var commentEnd))
            {
                tokens.Add(new(BitAiTokenKind.Comment, index, commentEnd - index));
                index = commentEnd;
                continue;
            }

            if (TryBlockComment(code, index, language, out commentEnd))
            {
                tokens.Add(new(BitAiTokenKind.Comment, index, commentEnd - index));
                index = commentEnd;
                continue;
            }

            // This runs before the string check, so when '\'' is also a string delimiter, `'a` is
            // not read as the start of a string. TryLifetime rejects `'a'`, which then falls
            // through to string scanning.
            if (language.Lifetimes
                && character is '\''
                && TryLifetime(code, index, out var labelEnd))
            {
                tokens.Add(new(BitAiTokenKind.Label, index, labelEnd - index));
                index = labelEnd;
                continue;
            }

            // This runs before the word check, which also accepts '$' as a word start, so a '$'
            // that TryVariable rejects can still end up inside a word token below.
            if (language.VariablePrefix is { } variablePrefix
                && character == variablePrefix
                && TryVariable(code, index, out var variableEnd))
            {
                tokens.Add(new(BitAiTokenKind.Variable, index, variableEnd - index));
                index = variableEnd;
                continue;
            }

            // A leading hyphen is offered to TryParameter before the operator check can claim '-'.
            // Only a single hyphen followed by a letter qualifies, so `--force` becomes the
            // operator `--` followed by a word.
            if (language.HyphenatedCommands
                && character is '-'
                && TryParameter(code, index, language, comparison, tokens, out var parameterEnd))
            {
                index = parameterEnd;
                continue;
            }

            if (language.StringDelimiters.Contains(character))
            {
                var stringEnd = ScanString(code, index, language);
                // A closed string followed by ':' counts as a property key, so in `"name": "x"`
                // the first string is a Property and the second a String. Requiring stringEnd >
                // index + 1 stops a lone opening quote, cut off by a newline, from being taken as
                // a closed string.
                var isProperty = language.ColonProperties
                    && stringEnd > index + 1
                    && code[stringEnd - 1] == character
                    && NextNonSpace(code, stringEnd) is ':';

                tokens.Add(new(isProperty ? BitAiTokenKind.Property : BitAiTokenKind.String, index, stringEnd - index));
                index = stringEnd;
                continue;
            }

            // A '.' starts a number only when a digit follows, so `.5` is a number while the '.'
            // in `a.b` falls through to the operator check.
            if (char.IsAsciiDigit(character)
                || (character is '.'
                    && index + 1 < code.Length
                    && char.IsAsciiDigit(code[index + 1])))
            {
                var numberEnd = ScanNumber(code, index);
                tokens.Add(new(BitAiTokenKind.Number, index, numberEnd - index));
                index = numberEnd;
                continue;
            }

            // Annotations are tried after comments and numbers but before words, so the prefix
            // claims the name that follows it. When TryAnnotation fails, the prefix character
            // drops through to the punctuation or operator checks.
            if (language.AnnotationPrefix is { } annotationPrefix
                && character == annotationPrefix
                && TryAnnotation(code, index, out var annotationEnd))
            {
                tokens.Add(new(BitAiTokenKind.Attribute, index, annotationEnd - index));
                index = annotationEnd;
                continue;
            }

            if (IsWordStart(character))
            {
                var wordEnd = index;

                while (wordEnd < code.Length && IsWordChar(code[wordEnd]))
                {
                    wordEnd++;
                }

                // With hyphenated commands, a word joined to further letter-led segments by single
                // hyphens becomes one Function token without going through Classify. In
                // `Get-ChildItem -Recurse` this yields `Get-ChildItem` (13 characters), and
                // `-Recurse`, which follows a space, is left for TryParameter.
                if (language.HyphenatedCommands
                    && wordEnd + 1 < code.Length
                    && code[wordEnd] is '-' && char.IsLetter(code[wordEnd + 1]))
                {
                    while (wordEnd + 1 < code.Length
                        && code[wordEnd] is '-'
                        && char.IsLetter(code[wordEnd + 1]))
                    {
                        wordEnd++;
                        while (wordEnd < code.Length && IsWordChar(code[wordEnd]))
                        {
                            wordEnd++;
                        }
                    }

                    tokens.Add(new(BitAiTokenKind.Function, index, wordEnd - index));
                    index = wordEnd;
                }
                else
                {
                    // Other words go through Classify, which needs wordEnd to look at the text
                    // that follows the word.
                    var word = code[index..wordEnd];
                    var kind = Classify(word, code, wordEnd, language, comparison);
                    tokens.Add(new(kind, index, wordEnd - index));
                    index = wordEnd;
                }

                continue;
            }

            // punctuation and operators are highlighted as their own token kinds
            if (IsPunctuation(character))
            {
                // Each punctuation character becomes its own one-character token, so `)]` yields
                // two tokens, unlike the operator runs below.
                tokens.Add(new(BitAiTokenKind.Punctuation, index, 1));
                index++;
                continue;
            }

            // Adjacent operator characters merge into one token, so `+=` in `a += 1` is a single
            // two-character Operator, and `::` or `...` likewise stay whole.
            if (IsOperator(character))
            {
                var operatorEnd = index;

                while (operatorEnd < code.Length && IsOperator(code[operatorEnd]))
                {
                    operatorEnd++;
                }

                tokens.Add(new(BitAiTokenKind.Operator, index, operatorEnd - index));
                index = operatorEnd;
                continue;
            }

            // A character that no check above accepts is stepped over without a token.
            index++;
        }
    }

    /// <summary>
    /// Lookup order is Constants, then Keywords, then Types, so a word listed in more than one set
    /// takes the first of those kinds, and context decides only after that. For
    /// `Console.WriteLine(`, with neither name in a set, `Console` is followed by '.' and starts
    /// upper-case, so it becomes a Type, while `WriteLine` is followed by '(' and becomes a
    /// Function.
    /// </summary>
    private static BitAiTokenKind Classify(
        string word,
        string code,
        int end,
        BitAiLanguageDefinition language,
        StringComparison comparison)
    {
        if (Contains(language.Constants, word, comparison))
        {
            return BitAiTokenKind.Constant;
        }

        if (Contains(language.Keywords, word, comparison))
        {
            return BitAiTokenKind.Keyword;
        }

        if (Contains(language.Types, word, comparison))
        {
            return BitAiTokenKind.Type;
        }

        // member and function calls are identified by what follows the name, ignoring
        // spacing so that both `WriteLine(` and `WriteLine (` highlight as a call
        var following = NextNonSpace(code, end);

        if (following is '(')
        {
            return BitAiTokenKind.Function;
        }

        // With ColonProperties, a bare name followed by ':' is a property key, as in `name:
        // value`.
        if (language.ColonProperties && following is ':')
        {
            return BitAiTokenKind.Property;
        }

        // A capitalized word of two or more characters with no other match becomes a Type, while a
        // single upper-case letter such as `T` stays Plain.
        if (char.IsUpper(word[0]) && word.Length > 1)
        {
            return BitAiTokenKind.Type;
        }

        return BitAiTokenKind.Plain;
    }

    /// <summary>
    /// For ordinal comparison the set's own Contains is used, so matching follows whatever comparer
    /// the set was built with. The case-insensitive path walks every member, costing one comparison
    /// per entry for each word looked up.
    /// </summary>
    private static bool Contains(IReadOnlySet<string> set, string word, StringComparison comparison)
    {
        if (comparison is StringComparison.Ordinal)
        {
            return set.Contains(word);
        }

        foreach (var member in set)
        {
            if (string.Equals(member, word, comparison))
            {
                return true;
            }
        }

        return false;
    }

    // true when only whitespace separates the start of the line from `index`, so
    // annotations appear on their own line rather than after code (an indexer)
    private static bool IsLineStart(string code, int index)
    {
        // The backward walk passes over spaces, tabs and '\r', so CRLF line endings still count.
        // Reaching the start of the code with nothing else found also counts as a line start.
        for (var cursor = index - 1; cursor >= 0; cursor--)
        {
            if (code[cursor] is '\n')
            {
                return true;
            }

            if (code[cursor] is not (' ' or '\t' or '\r'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// On entry start points at the prefix and end begins just past it. A '[' prefix counts only at
    /// the start of a line, so in `items[0]` the bracket stays punctuation, while a line beginning
    /// `[Obsolete]` yields an attribute token.
    /// </summary>
    private static bool TryAnnotation(string code, int start, out int end)
    {
        var symbol = code[start];
        end = start + 1;

        if (symbol is '[' && !IsLineStart(code, start))
        {
            return false;
        }

        // `#name`, or attributes written as `#[name(...)]` or `#![name(...)]`
        if (symbol is '#')
        {
            if (end < code.Length && code[end] is '!')
            {
                end++;
            }

            if (end < code.Length && code[end] is '[')
            {
                end++;
            }
            else
            {
                // For '#', an optional '!' is kept only when a '[' follows it; otherwise end
                // rewinds to just past the '#'. So `#![allow(x)]` yields the token `#![allow`,
                // `#define` yields `#define`, and the parentheses and closing bracket are left to
                // later checks.
                end = start + 1;
            }
        }

        // A name must start right after the prefix, so `@ foo` or a lone '#' returns false.
        if (end < code.Length && IsWordStart(code[end]))
        {
            while (end < code.Length)
            {
                if (IsWordChar(code[end]))
                {
                    end++;
                    continue;
                }

                // a scope qualifier such as `#[serde::rename]`
                if (MatchesAt(code, end, "::") && end + 2 < code.Length && IsWordStart(code[end + 2]))
                {
                    end += 2;
                    continue;
                }

                break;
            }

            return true;
        }

        return false;
    }

    // handles shell (`$name`, `${name}`), PowerShell scoped variables (`$env:PATH`)
    // and PHP (`$name`) variables
    private static bool TryVariable(string code, int start, out int end)
    {
        // `${...}` ends at the first '}' after the brace, even on a later line, and is rejected
        // when there is none. `$$`, `$?`, `$^` and `$_` take any word characters that follow. A
        // letter-led name may join segments with single colons, so `$env:PATH` is one token, but
        // in `$x: ` the colon stays out, and a digit after the prefix returns false.
        end = start + 1;

        if (end >= code.Length)
        {
            return false;
        }

        if (code[end] is '{')
        {
            var closing = code.IndexOf('}', end);

            if (closing < 0)
            {
                return false;
            }

            end = closing + 1;
            return true;
        }

        if (code[end] is '$' or '?' or '^' or '_')
        {
            end++;

            while (end < code.Length && IsWordChar(code[end]))
            {
                end++;
            }

            return true;
        }

        if (!char.IsLetter(code[end]))
        {
            return false;
        }

        while (end < code.Length)
        {
            if (IsWordChar(code[end]))
            {
                end++;
                continue;
            }

            if (code[end] is ':' && end + 1 < code.Length && IsWordStart(code[end + 1]))
            {
                end++;
                continue;
            }

            break;
        }

        return true;
    }

    // parameters after a hyphen (`Get-ChildItem -Recurse`); a parameter that is
    // also a keyword of the language is highlighted as a keyword
    private static bool TryParameter(
        string code,
        int start,
        BitAiLanguageDefinition language,
        StringComparison comparison,
        List<BitAiCodeToken> tokens,
        out int end)
    {
        // The character after the hyphen must be a letter, so `-1` is never a parameter.
        end = start + 1;

        if (end >= code.Length || !char.IsLetter(code[end]))
        {
            return false;
        }

        // a hyphen only opens a parameter at the start of an argument; inside a word
        // it is a separator, as in `git checkout feature/ai-chat` or PowerShell verbs
        var isInsideWord = start > 0
            && !char.IsWhiteSpace(code[start - 1])
            && code[start - 1] is not ('(' or ',' or ';' or '{' or '|');

        // A hyphen at the very start of the code, or after whitespace, '(', ',', ';', '{' or '|',
        // starts an argument; anywhere else the caller falls back to the operator check.
        if (isInsideWord)
        {
            return false;
        }

        while (end < code.Length && IsWordChar(code[end]))
        {
            end++;
        }

        var name = code[start..end];
        // The keyword lookup uses the name together with its hyphen, so only keyword entries
        // written with a leading hyphen turn a parameter into a Keyword. The token spans the
        // hyphen plus the name, 8 characters for `-Recurse`.
        var kind = Contains(language.Keywords, name, comparison) ? BitAiTokenKind.Keyword : BitAiTokenKind.Parameter;

        tokens.Add(new(kind, start, end - start));
        return true;
    }

    // Rust lifetime/loop labels: `'a`, `'static`, `'outer`
    private static bool TryLifetime(string code, int start, out int end)
    {
        // The name must start with a letter or underscore and then takes letters, digits and
        // underscores.
        end = start + 1;

        if (end >= code.Length || !char.IsLetter(code[end]) && code[end] is not '_')
        {
            return false;
        }

        while (end < code.Length && (char.IsLetterOrDigit(code[end]) || code[end] is '_'))
        {
            end++;
        }

        // a closing quote would make this a character literal, not a lifetime
        return end >= code.Length || code[end] is not '\'';
    }

    // CSS `url(...)` functions, whose argument is highlighted as a string even when unquoted
    private static bool TryUrlFunction(string code, int start, List<BitAiCodeToken> tokens, out int end)
    {
        end = start;

        // The match on `url(` ignores case, and a word character or hyphen right before it rejects
        // the match, so only a standalone `url(` qualifies.
        if (!code.AsSpan(start).StartsWith("url(", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (start > 0 && (IsWordChar(code[start - 1]) || code[start - 1] is '-'))
        {
            return false;
        }

        // openParen indexes the '(' that ends the four-character `url(` match, and the argument
        // scan starts one past it.
        var openParen = start + 3;
        var cursor = openParen + 1;
        var quote = '\0';

        // the argument runs until the parenthesis that closes the call; asset paths
        // often contain parentheses themselves, so quotes decide where string ends
        while (cursor < code.Length && code[cursor] is not '\n')
        {
            var character = code[cursor];

            // A backslash skips the next character, inside or outside quotes, so an escaped quote
            // or parenthesis never changes where the argument ends. The scan also stops at a
            // newline, so an unclosed call never reaches past its own line.
            if (character is '\\' && cursor + 1 < code.Length)
            {
                cursor += 2;
                continue;
            }

            if (quote is not '\0')
            {
                if (character == quote)
                {
                    quote = '\0';
                }
            }
            else if (character is '"' or '\'')
            {
                quote = character;
            }
            else if (character is ')')
            {
                break;
            }

            cursor++;
        }

        // For `url("a(1).png")` this emits `url` as Function, '(' as Punctuation, `"a(1).png"` as
        // one String because its inner ')' sits inside quotes, and then the final ')' as
        // Punctuation. `url()` gets no String token.
        tokens.Add(new(BitAiTokenKind.Function, start, 3));
        tokens.Add(new(BitAiTokenKind.Punctuation, openParen, 1));

        if (cursor > openParen + 1)
        {
            tokens.Add(new(BitAiTokenKind.String, openParen + 1, cursor - openParen - 1));
        }

        end = cursor;

        // Without a closing ')' before the newline or the end, end stays at the cursor and no
        // closing punctuation token is added.
        if (cursor < code.Length && code[cursor] is ')')
        {
            tokens.Add(new(BitAiTokenKind.Punctuation, cursor, 1));
            end = cursor + 1;
        }

        return true;
    }

    /// <summary>
    /// Only spaces and tabs are skipped, so a name followed by a newline and then '(' is not a
    /// call. The '\0' returned at the end of the code matches none of the callers' checks.
    /// </summary>
    private static char NextNonSpace(string code, int index)
    {
        for (var cursor = index; cursor < code.Length; cursor++)
        {
            if (code[cursor] is not ' ' and not '\t')
            {
                return code[cursor];
            }
        }

        return '\0';
    }

    private static bool TryLineComment(string code, int index, BitAiLanguageDefinition language, out int end)
    {
        end = index;

        foreach (var marker in language.LineComments)
        {
            if (MatchesAt(code, index, marker))
            {
                // The first matching marker wins. The comment stops before '\n', so the newline is
                // not part of the token, while the '\r' of a CRLF ending is.
                var newline = code.IndexOf('\n', index);
                end = newline < 0 ? code.Length : newline;
                return true;
            }
        }

        return false;
    }

    private static bool TryBlockComment(string code, int index, BitAiLanguageDefinition language, out int end)
    {
        end = index;

        foreach (var (open, close) in language.BlockComments)
        {
            if (MatchesAt(code, index, open))
            {
                var closing = code.IndexOf(close, index + open.Length, StringComparison.Ordinal);
                end = closing < 0 ? code.Length : closing + close.Length;
                return true;
            }
        }

        return false;
    }

    private static bool MatchesAt(string code, int index, string value)
    {
        // An empty marker never matches, so an empty entry in a comment list cannot turn every
        // position into a comment.
        return value.Length > 0
            && index + value.Length <= code.Length
            && code.AsSpan(index, value.Length).SequenceEqual(value.AsSpan());
    }

    /// <summary>
    /// Returns the exclusive end of the string that opens at start. The delimiter is whatever
    /// character sits there, so the string closes only on that same character.
    /// </summary>
    private static int ScanString(string code, int start, BitAiLanguageDefinition language)
    {
        var quote = code[start];

        // triple-delimited strings (`"""`, `'''`) run until the same delimiter
        // appears three times again
        var isHeredoc = start + 2 < code.Length
            && code[start + 1] == quote && code[start + 2] == quote;

        // Three identical quotes open a triple-delimited string, which ignores MultiLineStrings
        // and spans lines. `""""""` returns an end six characters on, and an unterminated one runs
        // to the end of the code.
        if (isHeredoc)
        {
            var hereTerminator = new string(quote, 3);
            var hereCursor = start + 3;

            while (hereCursor < code.Length)
            {
                // An escape character skips the character after it, so an escaped quote cannot
                // count toward the terminator.
                if (language.StringEscapes && code[hereCursor] == language.StringEscapeCharacter)
                {
                    hereCursor++;
                }
                else if (MatchesAt(code, hereCursor, hereTerminator))
                {
                    return hereCursor + 3;
                }

                hereCursor++;
            }

            return code.Length;
        }

        var cursor = start + 1;

        while (cursor < code.Length)
        {
            var character = code[cursor];

            // An escape skips exactly one following character, so `\"` does not close a
            // double-quoted string.
            if (language.StringEscapes
                && character == language.StringEscapeCharacter
                && cursor + 1 < code.Length)
            {
                cursor += 2;
                continue;
            }

            if (character == quote)
            {
                return cursor + 1;
            }

            // When strings cannot span lines, the string stops before the newline and stays
            // unclosed, so `'abc` followed by a newline gives a 4-character token. Backtick
            // strings always continue across lines.
            if (character is '\n' && !language.MultiLineStrings && quote is not '`')
            {
                return cursor;
            }

            cursor++;
        }

        return code.Length;
    }

    private static int ScanNumber(string code, int start)
    {
        var cursor = start;

        // A `0x`, `0b` or `0o` prefix takes every following ASCII letter, digit or underscore, so
        // `0xFF_u8` is one token.
        if (cursor + 1 < code.Length && code[cursor] is '0'
            && code[cursor + 1] is 'x' or 'X' or 'b' or 'B' or 'o' or 'O')
        {
            cursor += 2;

            while (cursor < code.Length && (char.IsAsciiLetterOrDigit(code[cursor]) || code[cursor] is '_'))
            {
                cursor++;
            }

            return cursor;
        }

        // Otherwise digits and underscores run freely, and one '.' is allowed before any exponent.
        // An 'e' counts only when a digit or sign follows, and both characters are consumed, so
        // `1.5e-3f` scans as 1, ., 5, e-, 3 and the suffix f, seven characters in all.
        var hasFraction = false;
        var hasExponent = false;

        while (cursor < code.Length)
        {
            var character = code[cursor];

            if (char.IsAsciiDigit(character) || character is '_')
            {
                cursor++;
                continue;
            }

            if (character is '.' && !hasFraction && !hasExponent)
            {
                hasFraction = true;
                cursor++;
                continue;
            }

            if (character is 'e' or 'E' && !hasExponent
                && cursor + 1 < code.Length
                && (char.IsAsciiDigit(code[cursor + 1]) || code[cursor + 1] is '+' or '-'))
            {
                hasExponent = true;
                cursor += 2;
                continue;
            }

            // numeric type suffixes: `1.0f`, `7u64`, `10ULL`
            if (character is 'f' or 'F' or 'd' or 'D' or 'm' or 'M' or 'l' or 'L' or 'u' or 'U')
            {
                cursor++;
                continue;
            }

            break;
        }

        return cursor;
    }

    /// <summary>
    /// '$' counts as a word character in every language, so a name like `$scope` is read as one
    /// word when no variable prefix claims it first.
    /// </summary>
    private static bool IsWordStart(char character)
    {
        return char.IsLetter(character) || character is '_' || character is '$';
    }

    private static bool IsWordChar(char character)
    {
        return char.IsLetterOrDigit(character) || character is '_' || character is '$';
    }

    private static bool IsPunctuation(char character)
    {
        return character is '(' or ')' or '[' or ']' or '{' or '}' or ',' or ';';
    }

    /// <summary>
    /// '.', ':', '@' and '#' are operators too; they reach this check only when the comment, number
    /// and annotation checks have passed them over.
    /// </summary>
    private static bool IsOperator(char character)
    {
        return character is '&' or '|' or '!' or '=' or '<' or '>' or '+' or '-'
            or '*' or '/' or '%' or '~' or '^' or '?' or ':' or '@' or '#' or '.';
    }

    // minimal tag scanner for markup: comments, tag names, attributes and quoted
    // attribute values are highlighted, text between tags is left plain
    private static void ScanMarkup(string code, BitAiLanguageDefinition language, List<BitAiCodeToken> tokens)
    {
        // Only the text at and after each '<' is examined, so everything between tags is skipped
        // without tokens.
        var index = 0;

        while (index < code.Length)
        {
            var tagStart = code.IndexOf('<', index);

            if (tagStart < 0)
            {
                break;
            }

            // comments do not nest, so `<!-- <div> -->` must not open a tag at the
            // inner `<div>`; the comment is consumed whole
            if (MatchesAt(code, tagStart, "<!--"))
            {
                // The `-->` search starts at the comment's own '<', so `<!-->` closes at once as a
                // five-character comment. An unclosed comment covers the rest of the code.
                var commentEnd = code.IndexOf("-->", tagStart, StringComparison.Ordinal);
                var end = commentEnd < 0 ? code.Length : commentEnd + 3;

                tokens.Add(new(BitAiTokenKind.Comment, tagStart, end - tagStart));
                index = end;
                continue;
            }

            // a tag runs to the next `>`, or to the end of the code when unclosed
            var tagEnd = code.IndexOf('>', tagStart);

            // For an unclosed tag the close index becomes the last character, so ScanTag covers
            // the rest of the code and index moves past the end, which ends the loop.
            if (tagEnd < 0)
            {
                tagEnd = code.Length - 1;
            }

            ScanTag(code, tagStart, tagEnd, tokens);
            index = tagEnd + 1;
        }
    }

    /// <summary>
    /// open is the '&lt;' index and close the '&gt;' index, or the last character for an unclosed
    /// tag. After an optional '/', the name takes letters, digits, '-', ':' and '_', so
    /// `&lt;/svg:rect&gt;` yields the Tag `svg:rect`. In `&lt;!DOCTYPE html&gt;` the '!' stops the
    /// name, so no Tag is added and `!DOCTYPE` and `html` come out as Attributes.
    /// </summary>
    private static void ScanTag(string code, int open, int close, List<BitAiCodeToken> tokens)
    {
        var cursor = open + 1;

        if (cursor < code.Length && code[cursor] is '/')
        {
            cursor++;
        }

        var nameStart = cursor;

        while (cursor <= close && cursor < code.Length
            && (char.IsLetterOrDigit(code[cursor]) || code[cursor] is '-' or ':' or '_'))
        {
            cursor++;
        }

        if (cursor > nameStart)
        {
            tokens.Add(new(BitAiTokenKind.Tag, nameStart, cursor - nameStart));
        }

        while (cursor < close && cursor < code.Length)
        {
            var character = code[cursor];

            if (char.IsWhiteSpace(character) || character is '/' or '=')
            {
                cursor++;
                continue;
            }

            // A quoted value uses the Html definition's escape and line rules and is clipped at
            // close + 1, so it never extends beyond the tag's '>'. In `<a href="x">` the String is
            // `"x"`.
            if (character is '"' or '\'')
            {
                var valueEnd = ScanString(code, cursor, BitAiBuiltInLanguages.Html with
                {
                    StringDelimiters = ['"', '\'']
                });
                valueEnd = Math.Min(valueEnd, close + 1);
                tokens.Add(new(BitAiTokenKind.String, cursor, valueEnd - cursor));
                cursor = valueEnd;
                continue;
            }

            // An attribute name runs until whitespace, '/', '=' or the close index, and the '=' is
            // skipped above, so `href` and `"x"` become separate tokens.
            var attributeStart = cursor;

            while (cursor < close && cursor < code.Length && !char.IsWhiteSpace(code[cursor])
                && code[cursor] is not ('/' or '=' or '>'))
            {
                cursor++;
            }

            if (cursor > attributeStart)
            {
                tokens.Add(new(BitAiTokenKind.Attribute, attributeStart, cursor - attributeStart));
            }
            else
            {
                // When nothing was consumed, the cursor still steps forward one character, so the
                // loop always advances.
                cursor++;
            }
        }
    }

    /// <summary>
    /// Each line is classified by its first characters and, unless it is Plain, becomes one token
    /// spanning the line without its '\n'. `+++` and `---` headers, lines starting with '@' and
    /// lines starting with `diff ` or `index ` are Meta. Other '+' and '-' lines are Inserted or
    /// Deleted, and lines starting with a space get no token.
    /// </summary>
    private static void ScanDiff(string code, List<BitAiCodeToken> tokens)
    {
        var lineStart = 0;

        while (lineStart < code.Length)
        {
            var lineEnd = code.IndexOf('\n', lineStart);
            var end = lineEnd < 0 ? code.Length : lineEnd;
            var length = end - lineStart;

            if (length > 0)
            {
                // The guarded '+' and '-' arms come first, so a line starting with `+++` fails its
                // guard and falls through to the Meta arm.
                var kind = code[lineStart] switch
                {
                    '+' when !MatchesAt(code, lineStart, "+++") => BitAiTokenKind.Inserted,
                    '-' when !MatchesAt(code, lineStart, "---") => BitAiTokenKind.Deleted,
                    '+' or '-' or '@' => BitAiTokenKind.Meta,
                    'd' when MatchesAt(code, lineStart, "diff ") => BitAiTokenKind.Meta,
                    'i' when MatchesAt(code, lineStart, "index ") => BitAiTokenKind.Meta,
                    _ => BitAiTokenKind.Plain
                };

                if (kind is not BitAiTokenKind.Plain)
                {
                    tokens.Add(new(kind, lineStart, length));
                }
            }

            // Stepping past the '\n' means a trailing newline ends the loop without visiting an
            // extra empty line, and empty lines in the middle are skipped by the length check.
            lineStart = end + 1;
        }
    }
}
