/*
 * Shows a reasoning part inside a BitAiCollapsible. The header title follows the part's streaming
 * state and duration, and the body is a streaming Markdown view of the part's text. Whether the
 * section is open comes from the CollapseReasoning option until the user toggles it. After that,
 * the stored choice is used on every render. Cascaded parameters are applied in OnParametersSet
 * before the base class runs.
 */
namespace Bit.BlazorUI;

/// <summary>
/// The model's reasoning: a collapsible "Thinking" section holding the streamed reasoning text.
/// </summary>
public partial class BitAiReasoningPartView : BitAiComponentBase
{
    /// <summary>
    /// Null until the user toggles the collapsible; afterwards it holds their last choice.
    /// </summary>
    private bool? _open;

    [CascadingParameter(Name = BitAiReasoningPartViewParams.ParamName)] public BitAiReasoningPartViewParams? CascadingParameters { get; set; }

    /// <summary>Custom CSS classes for the elements of the view.</summary>
    [Parameter, ResetClassBuilder] public BitAiReasoningPartViewClassStyles? Classes { get; set; }

    /// <summary>The reasoning part to show.</summary>
    [Parameter, EditorRequired] public BitAiReasoningPart Part { get; set; } = default!;

    /// <summary>Custom CSS styles for the elements of the view.</summary>
    [Parameter, ResetStyleBuilder] public BitAiReasoningPartViewClassStyles? Styles { get; set; }

    protected override string RootElementClass => "bit-airpv";

    /// <summary>
    /// A lambda is registered, so Classes.Root is read again each time the builder value is
    /// rebuilt.
    /// </summary>
    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void OnParametersSet()
    {
        // Cascaded Classes and Styles are filled in before base.OnParametersSet runs, so the base
        // sees the merged values.
        CascadingParameters?.UpdateParameters(this);
        base.OnParametersSet();
    }

    /// <summary>
    /// While streaming the title is Thinking. Once finished, a known Duration gives
    /// ReasonedFor(duration), and otherwise it is Reasoning.
    /// </summary>
    private string _Title => Part.IsStreaming
        ? Strings.Thinking
        : Part.Duration is { } duration ? Strings.ReasonedFor(duration) : Strings.Reasoning;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddMultipleAttributes(1, HtmlAttributes);
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "style", StyleBuilder.Value);
        builder.AddAttribute(4, "class", ClassBuilder.Value);
        builder.AddElementReferenceCapture(5, element => RootElement = element);

        builder.OpenComponent<BitAiCollapsible>(6);
        builder.AddComponentParameter(7, nameof(BitAiCollapsible.Title), _Title);
        // Open while streaming unless reasoning starts collapsed; the user's toggle wins afterwards.
        builder.AddComponentParameter(8, nameof(BitAiCollapsible.Open), _open ?? (Options.CollapseReasoning is false));
        // Creating the callback with this as receiver makes Blazor re-render this component after
        // the toggle, so the stored choice reaches Open.
        builder.AddComponentParameter(9, nameof(BitAiCollapsible.OpenChanged), EventCallback.Factory.Create<bool>(this, open => _open = open));
        builder.AddComponentParameter(10, nameof(BitAiCollapsible.Disabled), Disabled);
        builder.AddComponentParameter(11, nameof(BitAiCollapsible.Classes), Classes?.Collapsible);
        builder.AddComponentParameter(12, nameof(BitAiCollapsible.Styles), Styles?.Collapsible);
        // The fragment reads Part when the collapsible renders it, so text streamed in later
        // appears on the next render.
        builder.AddComponentParameter(13, nameof(BitAiCollapsible.ChildContent), (RenderFragment)(body =>
        {
            body.OpenElement(14, "div");
            // The base class is always present. A null Classes.Body only adds an empty suffix.
            body.AddAttribute(15, "class", $"bit-airpv-bdy {Classes?.Body}");
            body.AddAttribute(16, "style", Styles?.Body);
            body.OpenComponent<BitAiStreamingMarkdown>(17);
            body.AddComponentParameter(18, nameof(BitAiStreamingMarkdown.Text), Part.Text);
            // Passes the streaming flag so the Markdown view treats the text as still growing
            // until the part finishes.
            body.AddComponentParameter(19, nameof(BitAiStreamingMarkdown.Streaming), Part.IsStreaming);
            body.AddComponentParameter(20, nameof(BitAiStreamingMarkdown.Classes), Classes?.Markdown);
            body.AddComponentParameter(21, nameof(BitAiStreamingMarkdown.Styles), Styles?.Markdown);
            body.CloseComponent();
            body.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
