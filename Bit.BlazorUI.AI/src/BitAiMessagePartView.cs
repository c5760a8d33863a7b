/*
 * Renders one part of an AI message. OnParametersSet keeps one handler on the current part's
 * Changed event, so changes made inside the part request a re-render. On each parameter set it
 * also looks up a kind-specific renderer. DisposeAsync detaches that handler. The citation helpers
 * pick numbers and subsets from the message's own citation list.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BlazorUI;

public partial class BitAiMessagePartView : BitAiComponentBase
{
    /// <summary>
    /// Fragment from the kind-specific renderer; null makes BuildRenderTree fall back to the
    /// built-in view.
    /// </summary>
    private RenderFragment? _custom;
    private BitAiMessagePart? _subscribed;

    [CascadingParameter(Name = nameof(BitParams) + "." + nameof(BitAiMessagePartView))]
    public BitAiMessagePartViewParams? CascadingParameters { get; set; }

    [Parameter, ResetClassBuilder]
    public BitAiMessagePartViewClassStyles? Classes { get; set; }

    [Parameter]
    public BitAiConversation? Conversation { get; set; }

    [Parameter, EditorRequired]
    public BitAiMessage Message { get; set; } = default!;

    [Parameter]
    public EventCallback<BitAiCitation> OnCitationClick { get; set; }

    [Parameter, EditorRequired]
    public BitAiMessagePart Part { get; set; } = default!;

    [Parameter]
    public BitAiChatSession? Session { get; set; }
    [Parameter, ResetStyleBuilder]
    public BitAiMessagePartViewClassStyles? Styles { get; set; }

    protected override string RootElementClass => "bit-aimpv";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        // Compared by reference. A new part instance moves the handler across, while the same
        // instance is skipped so the handler is never attached twice.
        if (!ReferenceEquals(_subscribed, Part))
        {
            if (_subscribed is not null)
            {
                _subscribed.Changed -= OnPartChanged;
            }

            _subscribed = Part;
            _subscribed.Changed += OnPartChanged;
        }

        // Recomputed on every parameter set. If the lookup for Part.Kind returns no delegate, the
        // result is null.
        _custom = Renderers.FindPart(Part.Kind)?.Invoke(new BitAiMessagePartContext(Part, Message, Conversation, Session));

        base.OnParametersSet();
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        if (IsDisposed || !disposing)
        {
            return;
        }

        if (_subscribed is not null)
        {
            _subscribed.Changed -= OnPartChanged;
            _subscribed = null;
        }

        await base.DisposeAsync(disposing);
    }

    private void OnPartChanged(BitAiMessagePart part) => RequestRender();

    private IReadOnlyList<BitAiCitation> GetCitations(BitAiSourcesPart part)
    {
        // Example: CitationIds [b] against message citations [a, b, c] yields [b], in the
        // message's order. Null or empty ids yield every citation, and ids with no match are
        // dropped.
        if (part.CitationIds is { Count: > 0 } ids)
        {
            var picked = Message.Citations.Where(c => ids.Contains(c.CitationId)).ToArray();

            return picked;
        }

        return Message.Citations;
    }

    /// <summary>
    /// Takes the number from the message citation with the same id. If no citation matches, or its
    /// number is null, the citation's own number is used.
    /// </summary>
    private int? NumberOf(BitAiCitation citation) => Message.Citations.FirstOrDefault(c => c.CitationId == citation.CitationId)?.Number ?? citation.Number;
}

public class BitAiMessagePartViewClassStyles
{
    public string? Root { get; set; }
    public string? Fallback { get; set; }
    public string? Citation { get; set; }
    public BitAiSourceCardClassStyles? CitationCard { get; set; }
    public string? CitationQuote { get; set; }
    public string? CitationLocator { get; set; }
}
