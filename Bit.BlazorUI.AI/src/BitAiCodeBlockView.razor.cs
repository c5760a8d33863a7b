using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Frozen;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BlazorUI;

public partial class BitAiCodeBlockView : BitAiComponentBase
{
    [CascadingParameter(Name = "BitParams.BitAiCodeBlockView")] public BitAiCodeBlockViewParams? CascadingParameters { get; set; }

    /// <summary>
    /// The code to display.
    /// </summary>
    [Parameter] public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Custom CSS classes for different elements of the component.
    /// </summary>
    [Parameter, ResetClassBuilder] public BitAiCodeBlockViewClassStyles? Classes { get; set; }

    /// <summary>
    /// A file name rendered in the header in place of the language.
    /// </summary>
    [Parameter] public string? FileName { get; set; }

    /// <summary>
    /// The language of the code; drives the highlighting and the header label.
    /// </summary>
    [Parameter] public string? Language { get; set; }

    /// <summary>
    /// Whether the header with the label and the copy button is shown.
    /// </summary>
    [Parameter] public bool ShowHeader { get; set; } = true;

    /// <summary>
    /// Whether the content is still streaming in — highlighting waits until the block closes,
    /// so a cut-off fence never renders as an unterminated string.
    /// </summary>
    [Parameter] public bool Streaming { get; set; }

    /// <summary>
    /// Custom CSS styles for different elements of the component.
    /// </summary>
    [Parameter, ResetStyleBuilder] public BitAiCodeBlockViewClassStyles? Styles { get; set; }

    protected override string RootElementClass => "bit-aicbv";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        // Normalizing must run before tokenizing, since token offsets are taken against the
        // LF-only text.
        NormalizeLineEndings();

        Tokenize();

        base.OnParametersSet();
    }

    private readonly RenderFragment _renderCode;

    /// <summary>
    /// The render fragment is created once so every render hands Blazor the same delegate instead
    /// of a new allocation.
    /// </summary>
    public BitAiCodeBlockView()
    {
        _renderCode = BuildCode;
    }

    /// <summary>
    /// The code normalized to LF line endings — a CRLF stream would leave a trailing <c>\r</c>
    /// on every line.
    /// </summary>
    private string _code = string.Empty;

    private void NormalizeLineEndings()
    {
        // Reference-or-value equality on the raw parameter skips re-normalizing when a re-render
        // passes the same code.
        if (Code == _codeFor) return;

        _codeFor = Code;
        // A null Code becomes empty, so every later step can assume a non-null string; "a\r\nb"
        // becomes "a\nb".
        _code = (Code ?? string.Empty).ReplaceLineEndings("\n");
    }

    private string? _codeFor;

    /// <summary>
    /// The tokens for <see cref="_code"/> — empty while streaming, where the block shows plain text.
    /// </summary>
    private IReadOnlyList<BitAiCodeToken> _tokens = Array.Empty<BitAiCodeToken>();

    /// <summary>
    /// Tokenizing is skipped unless the content or the language actually changed.
    /// </summary>
    private string? _tokenizedFor;
    private string? _tokenizedLanguage;

    private void Tokenize()
    {
        // While streaming, tokens are dropped and the cache key cleared, so the first
        // non-streaming pass always re-highlights even if the text is unchanged.
        if (Streaming)
        {
            _tokens = Array.Empty<BitAiCodeToken>();
            _tokenizedFor = null;

            return;
        }

        // Both the text and the language form the cache key; changing either alone forces a new
        // highlight.
        if (_tokenizedFor == _code && _tokenizedLanguage == Language) return;

        _tokens = BitAiSyntaxHighlighter.Highlight(_code, Language);
        _tokenizedFor = _code;
        _tokenizedLanguage = Language;
    }

    /// <summary>
    /// The code as a render fragment, wrapped per line when line numbers are shown.
    /// </summary>
    private void BuildCode(RenderTreeBuilder builder)
    {
        var code = _code;
        // The token cursor is shared across lines so tokens are walked once in order, never
        // rescanned from the start.
        var tokenIndex = 0;

        if (!Options.ShowLineNumbers)
        {
            // No tokens means plain text in one piece, whether streaming or the highlighter found
            // nothing.
            if (_tokens.Count == 0)
            {
                builder.AddContent(0, code);

                return;
            }

            builder.OpenRegion(1);
            BuildRange(builder, code, 0, code.Length, ref tokenIndex);
            builder.CloseRegion();

            return;
        }

        var lineClass = Classes?.Line;

        // The custom line class is appended to the fixed one rather than replacing it, so base
        // line styling always applies.
        var lineClasses = lineClass.HasValue() ? "bit-aicbv-lin " + lineClass : "bit-aicbv-lin";

        var start = 0;

        // A do-while so empty code still renders one line span, keeping one line number visible.
        do
        {
            var newline = code.IndexOf('\n', start);

            // Each line range includes its trailing newline; for "ab\ncd" the ranges are [0,3) and
            // [3,5).
            var end = newline < 0 ? code.Length : newline + 1;

            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "style", Styles?.Line);
            builder.AddAttribute(4, "class", lineClasses);
            builder.OpenRegion(5);
            BuildRange(builder, code, start, end, ref tokenIndex);
            builder.CloseRegion();
            builder.CloseElement();

            start = end;
        }
        while (start < code.Length);
    }

    /// <summary>
    /// Renders the plain text in <c>[start, end)</c>, wrapping each token's portion of the range
    /// in its span.
    /// </summary>
    private void BuildRange(RenderTreeBuilder builder, string code, int start, int end, ref int tokenIndex)
    {
        var position = start;

        while (tokenIndex < _tokens.Count)
        {
            var token = _tokens[tokenIndex];

            var tokenEnd = token.Start + token.Length;

            // Tokens wholly before the current position are skipped; this assumes tokens are
            // sorted by start.
            if (tokenEnd <= position)
            {
                tokenIndex++;

                continue;
            }

            // A token starting at or past the range end belongs to a later line, so it is left for
            // the next call.
            if (token.Start >= end) break;

            var from = Math.Max(token.Start, position);

            var to = Math.Min(tokenEnd, end);

            // Any gap before the token is emitted as plain text.
            if (from > position) builder.AddContent(0, code[position..from]);

            var kindClass = ClassFor(token.Kind);

            if (kindClass is not null)
            {
                builder.OpenElement(1, "span");
                builder.AddAttribute(2, "class", kindClass);
                builder.AddContent(3, code[from..to]);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(4, code[from..to]);
            }

            position = to;

            // A token spilling past the range, such as a multi-line comment, is kept as current so
            // the next line renders its remainder.
            if (tokenEnd > end) break;

            tokenIndex++;
        }

        // Text after the last token in the range is emitted plain.
        if (position < end) builder.AddContent(5, code[position..end]);
    }

    /// <summary>
    /// <see langword="null"/> for a kind with no color of its own.
    /// </summary>
    private static string? ClassFor(BitAiTokenKind kind) => kind switch
    {
        BitAiTokenKind.Keyword => "bit-aicbv-kwd",
        BitAiTokenKind.Type => "bit-aicbv-typ",
        BitAiTokenKind.String => "bit-aicbv-str",
        BitAiTokenKind.Number => "bit-aicbv-num",
        BitAiTokenKind.Comment => "bit-aicbv-cmt",
        BitAiTokenKind.Function => "bit-aicbv-fnc",
        BitAiTokenKind.Operator => "bit-aicbv-opr",
        BitAiTokenKind.Punctuation => "bit-aicbv-pnc",
        BitAiTokenKind.Property => "bit-aicbv-prp",
        BitAiTokenKind.Tag => "bit-aicbv-tag",
        BitAiTokenKind.Attribute => "bit-aicbv-atr",
        BitAiTokenKind.Constant => "bit-aicbv-cst",
        BitAiTokenKind.Inserted => "bit-aicbv-ins",
        BitAiTokenKind.Deleted => "bit-aicbv-del",
        BitAiTokenKind.Meta => "bit-aicbv-met",
        BitAiTokenKind.Label => "bit-aicbv-lab",
        BitAiTokenKind.Variable => "bit-aicbv-vrb",
        _ => null
    };
}
