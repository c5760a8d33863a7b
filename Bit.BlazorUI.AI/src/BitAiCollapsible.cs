/*
 * Renders a collapsible chat section by wrapping a BitAccordion in a root div that carries the
 * component's id, classes, styles and text direction. SetParametersAsync copies each recognised
 * incoming parameter into its property and records its name for IsSetByMarkup. Unrecognised
 * parameters are left in ParametersCache, and the base then runs with an empty parameter view.
 * OnParametersSet lets an optional cascaded BitAiCollapsibleParams update the component. Open
 * flows down as the accordion's Expanded, and the accordion's ExpandedChanged flows back through
 * HandleOnExpandedChanged, which stores the new state and raises OpenChanged.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BlazorUI;

/// <summary>
/// A collapsible region of chat content, implemented as a wrapper over BitAccordion.
/// </summary>
public class BitAiCollapsible : BitAiComponentBase
{
    /// <summary>
    /// Names of the parameters supplied in the current SetParametersAsync pass; cleared at the
    /// start of each pass and read by IsSetByMarkup.
    /// </summary>
    private readonly HashSet<string> __assignedParameters = new();

    /// <summary>
    /// Use this cascading parameter to change the parameter values of the child Bit component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiCollapsible")]
    public BitAiCollapsibleParams? CascadingParameters { get; set; }

    /// <summary>
    /// The content shown when the collapsible is expanded.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Custom CSS classes for different parts of the collapsible.
    /// </summary>
    [Parameter, ResetClassBuilder] public BitAiCollapsibleClassStyles? Classes { get; set; }

    /// <summary>
    /// Custom template for the header area. When set, it replaces the default Title.
    /// </summary>
    [Parameter] public RenderFragment? HeaderTemplate { get; set; }

    /// <summary>
    /// Whether the content region is expanded.
    /// </summary>
    [Parameter] public bool Open { get; set; }

    /// <summary>
    /// Callback fired when the expanded state changes.
    /// </summary>
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>
    /// Custom CSS styles for different parts of the collapsible.
    /// </summary>
    [Parameter, ResetStyleBuilder] public BitAiCollapsibleClassStyles? Styles { get; set; }

    /// <summary>
    /// Content placed at the end of the header, next to the Title.
    /// </summary>
    [Parameter] public RenderFragment? SuffixTemplate { get; set; }

    /// <summary>
    /// The title text shown in the header when HeaderTemplate is not set.
    /// </summary>
    [Parameter] public string? Title { get; set; }

    protected override string RootElementClass => "bit-aiclp";

    protected override void OnParametersSet()
    {
        // Runs before base.OnParametersSet, so the base step sees any values the cascaded object
        // applied.
        CascadingParameters?.UpdateParameters(this);
        base.OnParametersSet();
    }

    protected override void RegisterCssClasses()
    {
        // Registered as a lambda, so the builder reads the current Classes.Root each time it
        // builds rather than the value at registration.
        ClassBuilder.Register(() => Classes?.Root);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    /// <summary>
    /// Receives the accordion's ExpandedChanged and relays it to the parent through OpenChanged.
    /// </summary>
    private async Task HandleOnExpandedChanged(bool isExpanded)
    {
        // Stored locally before notifying, so the next render passes the accordion's new state
        // back as Expanded even when the parent does not bind Open.
        Open = isExpanded;

        await OpenChanged.InvokeAsync(isExpanded);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddMultipleAttributes(1, HtmlAttributes);
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "style", StyleBuilder.Value);
        builder.AddAttribute(4, "class", ClassBuilder.Value);
        builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        // Keeps RootElement pointing at the rendered root div.
        builder.AddElementReferenceCapture(6, element => RootElement = element);

        builder.OpenComponent<BitAccordion>(7);
        // Title, HeaderTemplate and SuffixTemplate map onto the accordion's Title, TitleTemplate
        // and Actions, and Open maps onto Expanded.
        builder.AddComponentParameter(8, "Title", Title);
        builder.AddComponentParameter(9, "TitleTemplate", HeaderTemplate);
        builder.AddComponentParameter(10, "Actions", SuffixTemplate);
        builder.AddComponentParameter(11, "Expanded", Open);
        builder.AddComponentParameter(12, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, HandleOnExpandedChanged));
        // Places the expander icon at the end of the header.
        builder.AddComponentParameter(13, "ExpanderIconPlacement", (BitPlacement?)BitPlacement.End);
        builder.AddComponentParameter(14, "UnmountOnCollapse", true);
        builder.AddComponentParameter(15, "Disabled", Disabled);
        builder.AddComponentParameter(16, "Classes", Classes?.Accordion);
        builder.AddComponentParameter(17, "Styles", Styles?.Accordion);
        // ChildContent is passed through a wrapping fragment; when ChildContent is null,
        // AddContent adds nothing.
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(contentBuilder => contentBuilder.AddContent(19, ChildContent)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    public override async Task SetParametersAsync(ParameterView parameters)
    {
        // Both are reset first, so a parameter or cascading value omitted in this pass is not
        // still reported or applied from the previous one.
        __assignedParameters.Clear();
        CascadingParameters = null;

        // rest starts with every supplied parameter; handled keys are removed below, so only
        // unrecognised ones remain.
        var rest = TakeParametersDictionary(parameters);

        foreach (var param in rest)
        {
            switch (param.Key)
            {
                case "ChildContent":
                    __assignedParameters.Add("ChildContent");
                    ChildContent = (RenderFragment?)param.Value;
                    rest.Remove(param.Key);
                    break;
                case "Classes":
                    __assignedParameters.Add("Classes");
                    var classes = (BitAiCollapsibleClassStyles?)param.Value;
                    // The class defines no equality of its own, so this is a reference comparison,
                    // and only a different instance resets the ClassBuilder.
                    var classesChanged = EqualityComparer<BitAiCollapsibleClassStyles?>.Default.Equals(Classes, classes) is false;
                    Classes = classes;
                    if (classesChanged) ClassBuilder.Reset();
                    rest.Remove(param.Key);
                    break;
                case "HeaderTemplate":
                    __assignedParameters.Add("HeaderTemplate");
                    HeaderTemplate = (RenderFragment?)param.Value;
                    rest.Remove(param.Key);
                    break;
                case "Open":
                    __assignedParameters.Add("Open");
                    // A null value becomes false.
                    Open = param.Value is not null && (bool)param.Value;
                    rest.Remove(param.Key);
                    break;
                case "OpenChanged":
                    __assignedParameters.Add("OpenChanged");
                    // A null value becomes the empty default callback.
                    OpenChanged = (EventCallback<bool>)(param.Value ?? default(EventCallback<bool>));
                    rest.Remove(param.Key);
                    break;
                case "Styles":
                    __assignedParameters.Add("Styles");
                    var styles = (BitAiCollapsibleClassStyles?)param.Value;
                    // Same reference comparison as Classes, resetting StyleBuilder only for a
                    // different instance.
                    var stylesChanged = EqualityComparer<BitAiCollapsibleClassStyles?>.Default.Equals(Styles, styles) is false;
                    Styles = styles;
                    if (stylesChanged) StyleBuilder.Reset();
                    rest.Remove(param.Key);
                    break;
                case "SuffixTemplate":
                    __assignedParameters.Add("SuffixTemplate");
                    SuffixTemplate = (RenderFragment?)param.Value;
                    rest.Remove(param.Key);
                    break;
                case "Title":
                    __assignedParameters.Add("Title");
                    Title = (string?)param.Value;
                    rest.Remove(param.Key);
                    break;
                case "CascadingParameters":
                    __assignedParameters.Add("CascadingParameters");
                    CascadingParameters = (BitAiCollapsibleParams)param.Value!;
                    rest.Remove(param.Key);
                    break;
            }
        }

        // Unrecognised parameters reach the base only through ParametersCache; the base is called
        // with an empty view, so nothing is assigned a second time.
        ParametersCache = rest;

        await base.SetParametersAsync(ParameterView.Empty);
    }

    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    private protected override bool IsSetByMarkup(string name) => __assignedParameters.Contains(name) || base.IsSetByMarkup(name);

    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    private protected override IBitComponentParams? CascadedParams => CascadingParameters;
}

/// <summary>
/// Cascaded parameter set for BitAiCollapsible; it adds nothing beyond the common base parameters.
/// </summary>
public class BitAiCollapsibleParams : BitComponentBaseParams
{
    /// <summary>
    /// Applies the base parameters to the given component; called from OnParametersSet.
    /// </summary>
    public void UpdateParameters(BitAiCollapsible bitAiCollapsible) => UpdateBaseParameters(bitAiCollapsible);
}

/// <summary>
/// CSS classes and styles for the BitAiCollapsible component.
/// </summary>
public class BitAiCollapsibleClassStyles
{
    /// <summary>
    /// CSS classes/styles for the root element.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// CSS classes/styles for the disclosure accordion.
    /// </summary>
    public BitAccordionClassStyles? Accordion { get; set; }
}
