/*
 * Renders one structured data part and chooses its layout from what the part contains. If a
 * renderer found for the part's schema name produces a fragment, that fragment is shown inside a
 * BitAiRendererBoundary. Otherwise a JSON object becomes a definition list with humanized keys,
 * and a non-empty array made only of objects becomes a BitAiDataTable. Any other JSON value goes
 * to BitAiJsonView. A part with no value shows a thinking indicator while it streams; a part with
 * no value that is not streaming leaves the root div empty. OnParametersSet resolves the custom
 * fragment once per parameter pass, so renders reuse it without looking the renderer up again.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components.Rendering;
using static Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers;

namespace Bit.BlazorUI;

/// <inheritdoc cref="BitAiStructuredDataView"/>
public partial class BitAiStructuredDataView : BitAiComponentBase
{
    /// <summary>
    /// The renderer resolved for <see cref="BitAiStructuredDataPart.SchemaName"/>, captured during
    /// <see cref="OnParametersSet"/> so rendering invokes the delegate.
    /// </summary>
    private RenderFragment? _custom;
    /// <summary>
    /// Assistant message with null text, created on first need and then reused, so the renderer
    /// context always receives a message even when Message is null.
    /// </summary>
    private BitAiMessage? _fallbackMessage;

    /// <summary>
    /// Cascading parameters to bundle common parameters of the component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiStructuredDataView")]
    public BitAiStructuredDataViewParams? CascadingParameters { get; set; }

    /// <summary>
    /// Custom CSS classes for different parts of the component.
    /// </summary>
    [Parameter, ResetClassBuilder]
    public BitAiStructuredDataViewClassStyles? Classes { get; set; }

    /// <summary>
    /// The message the structured data part belongs to.
    /// </summary>
    [Parameter] public BitAiMessage? Message { get; set; }

    /// <summary>
    /// The structured data part to render.
    /// </summary>
    [Parameter, EditorRequired]
    public BitAiStructuredDataPart Part { get; set; } = default!;

    /// <summary>
    /// Custom CSS styles for different parts of the component.
    /// </summary>
    [Parameter, ResetStyleBuilder]
    public BitAiStructuredDataViewClassStyles? Styles { get; set; }

    /// <inheritdoc />
    protected override string RootElementClass => "bit-aisdv";

    /// <inheritdoc />
    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
    }

    /// <inheritdoc />
    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        // A null lookup result skips Invoke and leaves _custom null, which sends rendering to the
        // built-in layouts; the fragment is rebuilt on every parameter pass.
        _custom = Renderers.FindStructured(Part.SchemaName)
            ?.Invoke(new BitAiStructuredDataContext(Part, Message ?? (_fallbackMessage ??= new(BitAiRole.Assistant, (string?)null))));

        base.OnParametersSet();
    }

    /// <summary>
    /// "selectedOption" → "Selected Option", "start_date" → "Start date". Done on demand — the canonical
    /// name stays the label key.
    /// </summary>
    internal static string Humanize(string name)
    {
        // An empty name is returned as is, so the first-character logic below never indexes an
        // empty string.
        if (name.Length == 0) return name;

        // The four extra characters give room for inserted spaces before the builder has to grow.
        var sb = new System.Text.StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // Separators become spaces. For example, "start_date" gives 'S', "tart", ' ', "date",
            // which is "Start date".
            if (c is '-' or '_')
            {
                sb.Append(' ');
            }
            else
            {
                // A space goes before an uppercase letter only when the previous character is not
                // uppercase. "selectedOption" becomes "Selected Option", and "userID" becomes
                // "User ID" because 'D' follows 'I'. A leading separator stays a space and the
                // next letter is not capitalized, so "_id" gives " id".
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]))
                {
                    sb.Append(' ');
                }

                sb.Append(i == 0 ? char.ToUpperInvariant(c) : c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Only called with an array value, as the switch guard shows; GetArrayLength throws for any
    /// other JSON kind.
    /// </summary>
    private static bool IsTabular(JsonElement value)
    {
        // An empty array is not tabular, so it falls through to the JSON view.
        if (value.GetArrayLength() == 0) return false;

        foreach (var item in value.EnumerateArray())
        {
            // One non-object element, such as a number, makes the whole array fall back to the
            // JSON view.
            if (item.ValueKind != JsonValueKind.Object) return false;
        }

        return true;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddMultipleAttributes(1, TypeCheck(HtmlAttributes));
        __builder.AddAttribute(2, "id", _Id);
        __builder.AddAttribute(3, "style", StyleBuilder.Value);
        __builder.AddAttribute(4, "class", ClassBuilder.Value);
        __builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        __builder.AddElementReferenceCapture(6, __value => RootElement = __value);

        // A custom renderer takes priority even when the part already has a value.
        if (_custom is not null)
        {
            __builder.OpenComponent<BitAiRendererBoundary>(7);
            // The failure label names the schema, or the part's Kind when SchemaName is null.
            __builder.AddComponentParameter(8, nameof(BitAiRendererBoundary.Label), TypeCheck(Strings.RendererFailed(Part.SchemaName ?? Part.Kind)));
            __builder.AddAttribute(9, nameof(BitAiRendererBoundary.ChildContent), (RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(10, _custom);
            }));
            __builder.CloseComponent();
        }
        else if (Part.Value is { } value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    {
                        // Each property becomes a div holding a dt/dd pair; the fixed class is
                        // joined with the optional user class, which leaves a trailing space when
                        // none is set.
                        __builder.OpenElement(13, "dl");
                        __builder.AddAttribute(14, "style", Styles?.List);
                        __builder.AddAttribute(15, "class", "bit-aisdv-lst " + Classes?.List);
                        foreach (var property in value.EnumerateObject())
                        {
                            __builder.OpenElement(16, "div");
                            __builder.AddAttribute(17, "style", Styles?.Entry);
                            __builder.AddAttribute(18, "class", "bit-aisdv-ent " + Classes?.Entry);
                            __builder.OpenElement(19, "dt");
                            __builder.AddAttribute(20, "style", Styles?.Label);
                            __builder.AddAttribute(21, "class", "bit-aisdv-trm " + Classes?.Label);
                            // Humanize only changes the displayed label; the JSON property name
                            // itself is unchanged.
                            __builder.AddContent(22, Humanize(property.Name));
                            __builder.CloseElement();
                            // Whitespace kept between the term and the value, as it appears in the
                            // markup.
                            __builder.AddMarkupContent(23, "\n                            ");
                            __builder.OpenElement(24, "dd");
                            __builder.AddAttribute(25, "style", Styles?.Value);
                            __builder.AddAttribute(26, "class", "bit-aisdv-val " + Classes?.Value);
                            // Property values go through RenderScalar, so nested objects and
                            // arrays become collapsible JSON views inside the list.
                            __builder.AddContent(27, RenderScalar(property.Value));
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        break;
                    }
                case JsonValueKind.Array when IsTabular(value):
                    {
                        __builder.OpenComponent<BitAiDataTable>(11);
                        __builder.AddComponentParameter(12, nameof(BitAiDataTable.Rows), TypeCheck(value));
                        __builder.CloseComponent();
                        break;
                    }
                // Reached for strings, numbers, booleans, null, and arrays that are empty or
                // contain non-objects.
                default:
                    {
                        __builder.OpenComponent<BitAiJsonView>(28);
                        __builder.AddComponentParameter(29, nameof(BitAiJsonView.Value), TypeCheck<JsonElement?>(value));
                        __builder.CloseComponent();
                        break;
                    }
            }
        }
        else if (Part.IsStreaming)
        {
            __builder.OpenComponent<BitAiThinkingIndicator>(30);
            __builder.CloseComponent();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Chooses how one property value appears. Objects and arrays become a JSON view expanded one
    /// level. Strings show their decoded text, and null or undefined show a "-" placeholder.
    /// Numbers and booleans show their raw JSON text, so 1.50 stays "1.50" and true shows as
    /// "true".
    /// </summary>
    private RenderFragment RenderScalar(JsonElement value) => __builder =>
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object or JsonValueKind.Array:
                {
                    __builder.OpenComponent<BitAiJsonView>(31);
                    __builder.AddComponentParameter(32, nameof(BitAiJsonView.Value), TypeCheck<JsonElement?>(value));
                    __builder.AddComponentParameter(33, nameof(BitAiJsonView.DefaultExpandDepth), TypeCheck(1));
                    __builder.CloseComponent();
                    break;
                }
            case JsonValueKind.String:
                {
                    __builder.AddContent(34, value.GetString());
                    break;
                }
            case JsonValueKind.Null or JsonValueKind.Undefined:
                {
                    __builder.OpenElement(35, "span");
                    __builder.AddAttribute(36, "style", Styles?.Empty);
                    __builder.AddAttribute(37, "class", "bit-aisdv-emp " + Classes?.Empty);
                    __builder.AddContent(38, "-");
                    __builder.CloseElement();
                    break;
                }
            default:
                {
                    __builder.AddContent(39, value.GetRawText());
                    break;
                }
        }
    };

    /// <summary>
    /// Names of parameters supplied explicitly in the current SetParametersAsync call;
    /// IsSetByMarkup reads it.
    /// </summary>
    private readonly HashSet<string> __assignedParameters = [];

    /// <inheritdoc />
    [ExcludeFromCodeCoverage]
    public override async Task SetParametersAsync(ParameterView parameters)
    {
        // Cleared on each call so that a parameter left out of this call no longer counts as set
        // by markup.
        __assignedParameters.Clear();
        CascadingParameters = null;

        // Handled keys are removed from this copy; whatever remains is stored in ParametersCache.
        var parametersCopy = TakeParametersDictionary(parameters);

        foreach (var parameter in parametersCopy)
        {
            switch (parameter.Key)
            {
                case nameof(Classes):
                    {
                        __assignedParameters.Add(nameof(Classes));
                        var __typed = (BitAiStructuredDataViewClassStyles?)parameter.Value;
                        // The class-styles type defines no Equals, so this compares references and
                        // only a new object resets the class builder.
                        var __changed = !EqualityComparer<BitAiStructuredDataViewClassStyles?>.Default.Equals(Classes, __typed);
                        Classes = __typed;
                        if (__changed) { ClassBuilder.Reset(); }
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                case nameof(Message):
                    {
                        __assignedParameters.Add(nameof(Message));
                        var __typed = (BitAiMessage?)parameter.Value;
                        Message = __typed;
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                case nameof(Part):
                    {
                        __assignedParameters.Add(nameof(Part));
                        // Cast as nullable, then assigned to the non-nullable Part with the
                        // null-forgiving operator.
                        var __typed = (BitAiStructuredDataPart?)parameter.Value;
                        Part = __typed!;
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                case nameof(Styles):
                    {
                        __assignedParameters.Add(nameof(Styles));
                        var __typed = (BitAiStructuredDataViewClassStyles?)parameter.Value;
                        var __changed = !EqualityComparer<BitAiStructuredDataViewClassStyles?>.Default.Equals(Styles, __typed);
                        Styles = __typed;
                        if (__changed) { StyleBuilder.Reset(); }
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                case nameof(CascadingParameters):
                    {
                        __assignedParameters.Add(nameof(CascadingParameters));
                        var __typed = (BitAiStructuredDataViewParams?)parameter.Value;
                        CascadingParameters = __typed;
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                default:
                    break;
            }
        }

        // Only parameters this component does not declare remain here, for the base class to
        // consume.
        ParametersCache = parametersCopy;
        // The base receives an empty view; the remaining parameters reach it only through
        // ParametersCache.
        await base.SetParametersAsync(ParameterView.Empty);
    }

    /// <summary>
    /// True if the name was assigned in this call, or if the base also reports it as set.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private protected override bool IsSetByMarkup(string name) => __assignedParameters.Contains(name) || base.IsSetByMarkup(name);

    /// <summary>
    /// Exposes the cascaded bundle to the base through its common parameters interface.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private protected override IBitComponentParams? CascadedParams => CascadingParameters;
}
