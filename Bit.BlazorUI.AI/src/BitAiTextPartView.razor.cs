using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BlazorUI;

/// <summary>
/// Renders a text part of an assistant message as markdown. The text streams in as it arrives and,
/// when inline citations are enabled, the message's citations are woven into the text as numbered
/// markers that can be clicked to see the source. Supplied by <see cref="BitAiMessageView"/>.
/// </summary>
public partial class BitAiTextPartView : BitAiComponentBase
{
    /// <summary>
    /// The null _sourcePart already guarantees the first parameters pass recomputes. These
    /// sentinels just keep the cached state visibly unset.
    /// </summary>
    private int _sourceVersion = -1;
    private int _citationCount = -1;
    private string? _source;
    private BitAiTextPart? _sourcePart;
    private BitAiMessage? _sourceMessage;
    private bool _sourceWoven;


    /// <summary>
    /// The cascading parameters of the component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiTextPartView")] public BitAiTextPartViewParams? CascadingParameters { get; set; }

    /// <summary>
    /// Gets or sets the custom CSS classes for the component's elements.
    /// </summary>
    [Parameter, ResetClassBuilder] public BitAiTextPartViewClassStyles? Classes { get; set; }

    /// <summary>
    /// Callback that is invoked when a citation marker in the text is clicked.
    /// </summary>
    [Parameter] public EventCallback<BitAiCitation> OnCitationClick { get; set; }

    /// <summary>
    /// The message the part belongs to; citations to anchor against are taken from it. Normally
    /// supplied by <see cref="BitAiMessageView"/>.
    /// </summary>
    [Parameter, EditorRequired] public BitAiMessage Message { get; set; } = default!;

    /// <summary>
    /// The part to render. Normally supplied by <see cref="BitAiMessageView"/>.
    /// </summary>
    [Parameter, EditorRequired] public BitAiTextPart Part { get; set; } = default!;

    /// <summary>
    /// Gets or sets the custom styles for the component's elements.
    /// </summary>
    [Parameter, ResetStyleBuilder] public BitAiTextPartViewClassStyles? Styles { get; set; }


    protected override string RootElementClass => "bit-aitpv";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void OnParametersSet()
    {
        // Cascaded values are applied before the cache check below and before the base class runs.
        CascadingParameters?.UpdateParameters(this);

        var inline = Options.InlineCitations;

        // Recompute citation markers only when the parts content, its identity, the message's
        // citations, or the setting changed — parameters-set runs for every render of the message,
        // not only when this part changed.
        if (!ReferenceEquals(_sourcePart, Part)
            || !ReferenceEquals(_sourceMessage, Message)
            || _sourceVersion != Part.Version
            || _citationCount != Message.Citations.Count
            || _sourceWoven != inline)
        {
            _sourcePart = Part;
            _sourceMessage = Message;
            _sourceVersion = Part.Version;
            _citationCount = Message.Citations.Count;
            _sourceWoven = inline;

            // With inline citations off, the text is passed through untouched. Markers are only
            // ever added to the copy kept in _source.
            _source = inline ? WithCitationMarkers(Part, Message) : Part.Text;
        }

        base.OnParametersSet();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddMultipleAttributes(1, HtmlAttributes);
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "style", StyleBuilder.Value);
        builder.AddAttribute(4, "class", ClassBuilder.Value);
        builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        builder.AddElementReferenceCapture(6, element => RootElement = element);

        builder.OpenComponent<BitAiStreamingMarkdown>(7);
        // Renders the cached text, not Part.Text, so markers appear only when weaving is on.
        builder.AddComponentParameter(8, "Text", _source);
        builder.AddComponentParameter(9, "Streaming", Part.IsStreaming);
        builder.AddComponentParameter(10, "Citations", Message.Citations);
        builder.AddComponentParameter(11, "OnCitationClick", EventCallback.Factory.Create<BitAiCitation>(this, OnCitationClick));
        builder.AddComponentParameter(12, "Classes", Classes?.Markdown);
        builder.AddComponentParameter(13, "Styles", Styles?.Markdown);
        builder.CloseComponent();

        builder.CloseElement();
    }

    // Inserts each anchored citation's marker ("[n]") at the position where its claims end.
    // Markers that would land inside fenced or inline code are left out, and every path keeps the
    // text exactly as received — weaving never changes anything but its own inserted markers.
    private static string WithCitationMarkers(BitAiTextPart part, BitAiMessage message)
    {
        var text = part.Text;

        // Only anchored citations of this part (or of no specific part) whose end position lies
        // inside the text are woven.
        var anchored = message.Citations
            .Where(c => c.IsAnchored && (c.PartId == null || c.PartId == part.PartId))
            .Where(c => c.EndIndex is { } end && end <= text.Length)
            // End positions inside code are left untouched: a marker mid-code would corrupt the block.
            .Where(c => !IsInsideCode(text, c.EndIndex!.Value))
            .OrderByDescending(c => c.EndIndex) // inserting from the end keeps earlier indices valid
            .ThenByDescending(c => c.Number)    // equal ends → descending numbers
            .ToArray();

        // With nothing to weave, the original string is returned unchanged.
        if (anchored.Length == 0)
        {
            return text;
        }

        // Reserves about four extra characters per marker, for example "[12]". Longer numbers only
        // make the builder grow.
        var result = new StringBuilder(text.Length + anchored.Length * 4);
        result.Append(text);

        foreach (var citation in anchored)
        {
            // Markers are inserted from the highest end index down, so earlier offsets stay valid.
            // For "ab" with citations 1 at 1 and 2 at 2, inserting at 2 and then at 1 gives
            // "a[1]b[2]". When two citations share an end, the descending number order makes
            // "[1][2]" come out ascending.
            result.Insert(citation.EndIndex!.Value, $"[{citation.Number}]");
        }

        return result.ToString();
    }

    // Whether `index` falls inside fenced (3+ backticks starting a line) or inline (backtick-delimited)
    // code. Code that is still open before `index` counts as inside; a blank line ends an inline span
    // that was never closed.
    internal static bool IsInsideCode(string text, int index)
    {
        var inFence = false;
        var inInline = false;

        // Only the text before index is scanned, so code that opens or closes after it has no
        // effect.
        for (var i = 0; i < index && i < text.Length; i++)
        {
            if (text[i] != '`')
            {
                // A blank line is "\n\n". It only ends an inline span, never a fence.
                if (text[i] == '\n' && inInline && i + 1 < text.Length && text[i + 1] == '\n')
                    inInline = false; // a blank line closes a leaked inline span
                continue;
            }

            var run = 0;
            while (i + run < text.Length && text[i + run] == '`') run++;
            // Only the immediately preceding character is checked, so a backtick run after
            // indentation does not count as a fence.
            var lineStart = i == 0 || text[i - 1] == '\n'; // the run starts a line

            // A run of three or more backticks at a line start toggles the fence. Inside a fence,
            // other backtick runs are ignored.
            if (run >= 3 && lineStart)
            {
                inFence = !inFence;
            }
            else if (!inFence)
            {
                // Any shorter run, or one not at a line start, toggles inline code once, whatever
                // its length.
                inInline = !inInline;
            }

            // The loop's own increment adds the final step past the run.
            i += run - 1; // skip the rest of the run
        }

        // Code that is still open at index counts as inside.
        return inFence || inInline;
    }
}
