/*
 * Renders one tool result as a header with a fixed wrench icon and the tool name, followed by a
 * body that shows an error view, raw text or a JSON view. SetParametersAsync is written by hand:
 * it assigns the known parameters, resets the class or style builder when those objects change,
 * and records each assigned name for IsSetByMarkup. Any parameters it does not handle are left in
 * ParametersCache for the base class. OnParametersSet then applies any cascading overrides before
 * the base runs.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BlazorUI;

public partial class BitAiToolResultView
{
    /// <summary>
    /// The tool result part being rendered.
    /// </summary>
    [Parameter, EditorRequired] public BitAiToolResultPart Part { get; set; } = default!;
}

/// <summary>
/// The class styles of the <see cref="BitAiToolResultView"/> component.
/// </summary>
public class BitAiToolResultViewClassStyles
{
    /// <summary>
    /// Style for the root container.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// Style for the header line (icon + tool name).
    /// </summary>
    public string? Header { get; set; }

    /// <summary>
    /// Style for the tool icon (a constant wrench — NOT per-tool).
    /// </summary>
    public string? Icon { get; set; }

    /// <summary>
    /// Style for the tool name text.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Style for the body section (error block / text / json view).
    /// </summary>
    public string? Body { get; set; }

    /// <summary>
    /// Style for the <c>Outcome.Text</c> raw-text fallback.
    /// </summary>
    public string? Text { get; set; }
}

/// <summary>
/// Cascading parameters of the <see cref="BitAiToolResultView"/> component.
/// </summary>
public partial class BitAiToolResultViewParams : BitComponentBaseParams
{
}

public partial class BitAiToolResultView : BitAiComponentBase
{
    /// <summary>
    /// Every result uses this same icon, whatever the tool; only Classes.Icon and Styles.Icon can
    /// restyle it.
    /// </summary>
    private const string _ToolIcon = "bit-icon-ai bit-icon-ai--Repair";

    /// <summary>
    /// Cascading parameters override. e.g:
    /// <code>&lt;BitAiToolResultView BitParams.BitAiToolResultView="@(p => p.Class = "my-class")" /&gt;</code>
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiToolResultView")] public BitAiToolResultViewParams? CascadingParameters { get; set; }

    /// <summary>
    /// Custom CSS classes for different parts of the component.
    /// </summary>
    [Parameter, ResetClassBuilder] public BitAiToolResultViewClassStyles? Classes { get; set; }

    /// <summary>
    /// Custom CSS styles for different parts of the component.
    /// </summary>
    [Parameter, ResetStyleBuilder] public BitAiToolResultViewClassStyles? Styles { get; set; }

    /// <summary>
    /// Each part class inside the component is this prefix plus a suffix such as "-hdr", "-ttl" or
    /// "-bdy".
    /// </summary>
    protected override string RootElementClass => "bit-aitrv";

    /// <summary>
    /// Only Root goes through the builder; the classes for the other parts are concatenated
    /// straight into BuildRenderTree, so changing them needs no builder reset.
    /// </summary>
    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);
    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void OnParametersSet()
    {
        // The null-conditional skips this when no cascading override was supplied for this render.
        CascadingParameters?.UpdateParameters(this);

        base.OnParametersSet();
    }

    [ExcludeFromCodeCoverage(Justification = "ParametersSet is tested by bUnit already.")]
    public override async Task SetParametersAsync(ParameterView parameters)
    {
        // Cleared on every call, so IsSetByMarkup reports only the names present in the current
        // parameter set, not names from earlier renders.
        __assignedParameters.Clear();

        // Nulled first so that a cascade missing from this parameter set does not leave the
        // previous override in place.
        CascadingParameters = null;

        var parametersDictionary = TakeParametersDictionary(parameters);

        foreach (var parameter in parametersDictionary)
        {
            switch (parameter.Key)
            {
                case nameof(Classes):
                    {
                        __assignedParameters.Add(nameof(Classes));

                        var typedValue = (BitAiToolResultViewClassStyles?)parameter.Value;
                        // The styles class does not override Equals, so this compares references.
                        // Passing the same instance with a changed Root property counts as
                        // unchanged and keeps the cached class string.
                        var valueChanged = EqualityComparer<BitAiToolResultViewClassStyles?>.Default.Equals(Classes, typedValue) is false;
                        Classes = typedValue;

                        if (valueChanged)
                        {
                            ClassBuilder.Reset();
                        }

                        // Removing handled keys leaves only the unhandled parameters in the
                        // dictionary that goes to ParametersCache.
                        parametersDictionary.Remove(parameter.Key);
                    }
                    break;
                case nameof(Part):
                    {
                        __assignedParameters.Add(nameof(Part));

                        // There is no change check here because the render reads Part directly on
                        // every pass.
                        var typedValue = (BitAiToolResultPart)parameter.Value;
                        Part = typedValue;

                        parametersDictionary.Remove(parameter.Key);
                    }
                    break;
                case nameof(Styles):
                    {
                        __assignedParameters.Add(nameof(Styles));

                        var typedValue = (BitAiToolResultViewClassStyles?)parameter.Value;
                        var valueChanged = EqualityComparer<BitAiToolResultViewClassStyles?>.Default.Equals(Styles, typedValue) is false;
                        Styles = typedValue;

                        if (valueChanged)
                        {
                            StyleBuilder.Reset();
                        }

                        parametersDictionary.Remove(parameter.Key);
                    }
                    break;
                case nameof(CascadingParameters):
                    {
                        __assignedParameters.Add(nameof(CascadingParameters));

                        var typedValue = (BitAiToolResultViewParams?)parameter.Value;
                        CascadingParameters = typedValue;

                        parametersDictionary.Remove(parameter.Key);
                    }
                    break;
            }
        }

        // The leftover entries reach the base through this cache, and the base is then called with
        // an empty view instead of the original one.
        ParametersCache = parametersDictionary;

        await base.SetParametersAsync(ParameterView.Empty);
    }

    [ExcludeFromCodeCoverage(Justification = "ParametersSet is tested by bUnit already.")]
    private protected override bool IsSetByMarkup(string name) => __assignedParameters.Contains(name) || base.IsSetByMarkup(name);

    /// <summary>
    /// Exposes the cascaded override through the base class contract.
    /// </summary>
    private protected override IBitComponentParams? CascadedParams => CascadingParameters;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddMultipleAttributes(1, HtmlAttributes);
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "style", StyleBuilder.Value);
        builder.AddAttribute(4, "class", ClassBuilder.Value);
        // When Dir is null the attribute value is null, and Blazor omits the attribute.
        builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        builder.AddElementReferenceCapture(6, element => RootElement = element);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", Styles?.Header);
        // When Classes or Header is null, the result is the fixed class followed by a trailing
        // space, which is harmless in a class list.
        builder.AddAttribute(9, "class", "bit-aitrv-hdr " + Classes?.Header);

        builder.OpenElement(10, "i");
        builder.AddAttribute(11, "aria-hidden", "true");
        builder.AddAttribute(12, "style", Styles?.Icon);
        builder.AddAttribute(13, "class", "bit-aitrv-ico " + _ToolIcon + " " + Classes?.Icon);
        builder.CloseElement();

        builder.AddMarkupContent(14, "\n        ");

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "style", Styles?.Title);
        builder.AddAttribute(17, "class", "bit-aitrv-ttl " + Classes?.Title);
        // If the part has no tool name, the localized Result string is used as the title.
        builder.AddContent(18, Part.ToolName ?? Strings.Result);
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(19, "\n\n    ");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "style", Styles?.Body);
        builder.AddAttribute(22, "class", "bit-aitrv-bdy " + Classes?.Body);

        // Precedence rules: an error shows only when the outcome is not a success and an Error is
        // present. Otherwise non-empty Text is shown, and otherwise a JSON Value. For example, a
        // failed outcome with a null Error and Text "timeout" shows the text. If none of these
        // match, the body div stays empty.
        if (Part.Outcome.IsSuccess is false && Part.Outcome.Error is { } error)
        {
            builder.OpenComponent<BitAiErrorView>(23);
            builder.AddComponentParameter(24, "Error", error);
            builder.AddComponentParameter(25, "Compact", true);
            builder.CloseComponent();
        }
        else if (Part.Outcome.Text is { Length: > 0 } text)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "style", Styles?.Text);
            builder.AddAttribute(28, "class", "bit-aitrv-txt " + Classes?.Text);
            builder.AddContent(29, text);
            builder.CloseElement();
        }
        else if (Part.Outcome.Value is { } value)
        {
            builder.OpenComponent<BitAiJsonView>(30);
            // The value is cast to a nullable JsonElement before it is passed on as the Value
            // parameter.
            builder.AddComponentParameter(31, "Value", (JsonElement?)value);
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Holds the parameter names this component assigned itself; it is filled in SetParametersAsync
    /// and read by IsSetByMarkup.
    /// </summary>
    private readonly HashSet<string> __assignedParameters = [];
}
