/*
 * Builds the markup for the part view. A custom fragment is drawn inside BitAiRendererBoundary.
 * Otherwise BuiltInView maps the part's runtime type to a child component, an inline citation card
 * or a plain paragraph. When neither yields content, nothing is emitted, not even the wrapper div.
 * Sequence numbers are fixed constants, unique across every fragment built here.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BlazorUI;

public partial class BitAiMessagePartView
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The built-in view is only worked out when no custom fragment exists, because a custom
        // renderer always takes precedence.
        var builtIn = _custom is null ? BuiltInView() : null;

        // Reached, for example, for a hidden tool call or a textual part with empty text. This
        // leaves an empty render tree.
        if (_custom is null && builtIn is null)
        {
            return;
        }

        // The wrapper div carries the component's id, classes, styles, direction and extra
        // attributes, whichever branch fills it.
        builder.OpenElement(0, "div");
        builder.AddMultipleAttributes(1, HtmlAttributes);
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "style", StyleBuilder.Value);
        builder.AddAttribute(4, "class", ClassBuilder.Value);
        builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        builder.AddElementReferenceCapture(6, element => RootElement = element);

        if (_custom is not null)
        {
            // The label is built from the part's kind, so a failing renderer can be identified by
            // the kind it was drawing.
            builder.OpenComponent<BitAiRendererBoundary>(7);
            builder.AddComponentParameter(8, nameof(BitAiRendererBoundary.Label), Strings.RendererFailed(Part.Kind));
            // The custom fragment is nested as the boundary's child content so that it renders
            // inside the boundary.
            builder.AddComponentParameter(9, nameof(BitAiRendererBoundary.ChildContent), (RenderFragment)(child => child.AddContent(10, _custom)));
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(11, builtIn);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Switch arms are tested top to bottom. A part matching an earlier type pattern never reaches
    /// a later arm, and the textual fallback near the end only sees parts no earlier arm took.
    /// </summary>
    private RenderFragment? BuiltInView() => Part switch
    {
        BitAiReasoningPart part => builder =>
        {
            builder.OpenComponent<BitAiReasoningPartView>(12);
            builder.AddComponentParameter(13, nameof(BitAiReasoningPartView.Part), part);
            builder.CloseComponent();
        },
        BitAiCodePart part => builder =>
        {
            builder.OpenComponent<BitAiCodeBlockView>(14);
            builder.AddComponentParameter(15, nameof(BitAiCodeBlockView.Code), part.Text);
            builder.AddComponentParameter(16, nameof(BitAiCodeBlockView.Language), part.Language);
            builder.AddComponentParameter(17, nameof(BitAiCodeBlockView.FileName), part.FileName);
            builder.AddComponentParameter(18, nameof(BitAiCodeBlockView.Streaming), part.IsStreaming);
            builder.CloseComponent();
        },
        BitAiTextPart part => builder =>
        {
            builder.OpenComponent<BitAiTextPartView>(19);
            builder.AddComponentParameter(20, nameof(BitAiTextPartView.Part), part);
            builder.AddComponentParameter(21, nameof(BitAiTextPartView.Message), Message);
            // A new callback is created on each render, with this component as the receiver.
            builder.AddComponentParameter(22, nameof(BitAiTextPartView.OnCitationClick), EventCallback.Factory.Create<BitAiCitation>(this, OnCitationClick));
            builder.CloseComponent();
        },
        BitAiToolCallPart call when BitAiToolCallDisplays.Resolve(Options, call) == BitAiToolCallDisplay.Hidden => null,
        BitAiToolCallPart call => builder =>
        {
            builder.OpenComponent<BitAiToolCallView>(23);
            builder.AddComponentParameter(24, nameof(BitAiToolCallView.Call), call);
            builder.AddComponentParameter(25, nameof(BitAiToolCallView.Message), Message);
            builder.AddComponentParameter(26, nameof(BitAiToolCallView.Session), Session);
            builder.CloseComponent();
        },
        BitAiToolResultPart part => builder =>
        {
            builder.OpenComponent<BitAiToolResultView>(27);
            builder.AddComponentParameter(28, nameof(BitAiToolResultView.Part), part);
            builder.CloseComponent();
        },
        BitAiImagePart part => builder =>
        {
            builder.OpenComponent<BitAiImagePartView>(29);
            builder.AddComponentParameter(30, nameof(BitAiImagePartView.Part), part);
            builder.CloseComponent();
        },
        BitAiFilePart part => builder =>
        {
            builder.OpenComponent<BitAiAttachmentChip>(31);
            builder.AddComponentParameter(32, nameof(BitAiAttachmentChip.Attachment), part.Attachment);
            builder.CloseComponent();
        },
        BitAiArtifactPart part => builder =>
        {
            builder.OpenComponent<BitAiArtifactPartView>(33);
            builder.AddComponentParameter(34, nameof(BitAiArtifactPartView.Part), part);
            builder.AddComponentParameter(35, nameof(BitAiArtifactPartView.Conversation), Conversation);
            builder.CloseComponent();
        },
        BitAiStructuredDataPart part => builder =>
        {
            builder.OpenComponent<BitAiStructuredDataView>(36);
            builder.AddComponentParameter(37, nameof(BitAiStructuredDataView.Part), part);
            builder.AddComponentParameter(38, nameof(BitAiStructuredDataView.Message), Message);
            builder.CloseComponent();
        },
        BitAiGenerativeUiPart part => builder =>
        {
            builder.OpenComponent<BitAiGenerativeUiView>(39);
            builder.AddComponentParameter(40, nameof(BitAiGenerativeUiView.Part), part);
            builder.CloseComponent();
        },
        BitAiSourcesPart part => builder =>
        {
            builder.OpenComponent<BitAiSourceList>(41);
            // Passes only the citations this sources part selects, or all of the message's
            // citations when it selects none.
            builder.AddComponentParameter(42, nameof(BitAiSourceList.Citations), GetCitations(part));
            builder.CloseComponent();
        },
        BitAiCitationPart part => CitationView(part.Citation),
        BitAiErrorPart part => builder =>
        {
            builder.OpenComponent<BitAiErrorView>(43);
            builder.AddComponentParameter(44, nameof(BitAiErrorView.Error), part.Error);
            builder.CloseComponent();
        },
        IBitAiTextualPart { Text: { Length: > 0 } text } => builder =>
        {
            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "style", Styles?.Fallback);
            builder.AddAttribute(47, "class", $"bit-aimpv-fbk {Classes?.Fallback}");
            builder.AddContent(48, text);
            builder.CloseElement();
        },
        _ => null
    };

    /// <summary>
    /// Builds a source card for one citation, plus a quote and a locator when each is non-empty.
    /// </summary>
    private RenderFragment CitationView(BitAiCitation citation) => builder =>
    {
        // A click callback exists only when a handler is bound; otherwise the card gets the
        // default empty callback. The created callback ignores the source argument and reports the
        // whole citation.
        var click = OnCitationClick.HasDelegate
            ? EventCallback.Factory.Create<BitAiCitationSource>(this, () => OnCitationClick.InvokeAsync(citation))
            : default;

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "style", Styles?.Citation);
        builder.AddAttribute(51, "class", $"bit-aimpv-cit {Classes?.Citation}");

        builder.OpenComponent<BitAiSourceCard>(52);
        builder.AddComponentParameter(53, nameof(BitAiSourceCard.Source), citation.Source);
        // The number comes from the message's citation list when the id matches there, so the
        // inline card shows the same number as the message's citations.
        builder.AddComponentParameter(54, nameof(BitAiSourceCard.Number), NumberOf(citation));
        builder.AddComponentParameter(55, nameof(BitAiSourceCard.OnActivate), click);
        builder.AddComponentParameter(56, nameof(BitAiSourceCard.Styles), Styles?.CitationCard);
        builder.AddComponentParameter(57, nameof(BitAiSourceCard.Classes), Classes?.CitationCard);
        builder.CloseComponent();

        // Only a non-empty quote produces a blockquote; null or empty quotes add no element.
        if (citation.Quote is { Length: > 0 } quote)
        {
            builder.OpenElement(58, "blockquote");
            builder.AddAttribute(59, "style", Styles?.CitationQuote);
            builder.AddAttribute(60, "class", $"bit-aimpv-cqt {Classes?.CitationQuote}");
            builder.AddContent(61, quote);
            builder.CloseElement();
        }

        // The locator follows the same rule: the div appears only when the text is non-empty.
        if (citation.Locator is { Length: > 0 } locator)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "style", Styles?.CitationLocator);
            builder.AddAttribute(64, "class", $"bit-aimpv-clc {Classes?.CitationLocator}");
            builder.AddContent(65, locator);
            builder.CloseElement();
        }

        builder.CloseElement();
    };
}
