using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BlazorUI;

/// <summary>
/// The assistant's in-progress indicator: an inline <see cref="BitBouncingDotsLoading"/> labelled
/// with the localized "Thinking…" phrase.
/// </summary>
public partial class BitAiThinkingIndicator : BitAiComponentBase
{
    /// <summary>
    /// The cascading parameters of the component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiThinkingIndicator")] public BitAiThinkingIndicatorParams? CascadingParameters { get; set; }

    /// <summary>
    /// Gets or sets the custom CSS classes for the component's elements.
    /// </summary>
    [Parameter, ResetClassBuilder] public BitAiThinkingIndicatorClassStyles? Classes { get; set; }

    /// <summary>
    /// Gets or sets the label of the loading indicator. Defaults to the localized phrase "Thinking…".
    /// </summary>
    [Parameter] public string? Label { get; set; }

    /// <summary>
    /// Gets or sets the custom styles for the component's elements.
    /// </summary>
    [Parameter, ResetStyleBuilder] public BitAiThinkingIndicatorClassStyles? Styles { get; set; }


    protected override string RootElementClass => "bit-aithi";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void OnParametersSet()
    {
        // Cascaded parameters are applied before base.OnParametersSet, so the values they set are
        // already in place when the base class runs.
        CascadingParameters?.UpdateParameters(this);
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

        builder.OpenComponent<BitBouncingDotsLoading>(7);
        // Inline keeps the dots in the text flow of the message rather than as a separate block.
        builder.AddComponentParameter(8, "Inline", true);
        // The component's Disabled state is forwarded so the loader reflects it.
        builder.AddComponentParameter(9, "Disabled", Disabled);
        // A null Label falls back to the localized Thinking resource. An empty string is not null,
        // so it is passed on as given.
        builder.AddComponentParameter(10, "Label", Label ?? Strings.Thinking);
        // Only the Loading sub-slots are forwarded. Root is applied to the wrapper div through the
        // class and style builders.
        builder.AddComponentParameter(11, "Classes", Classes?.Loading);
        builder.AddComponentParameter(12, "Styles", Styles?.Loading);
        builder.CloseComponent();

        builder.CloseElement();
    }
}
