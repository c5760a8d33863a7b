namespace Bit.BlazorUI;

/// <summary>
/// Renders one model-selected UI component from the app's explicit AI registry.
/// </summary>
public partial class BitAiGenerativeUiView : BitAiComponentBase
{
    /// <summary>
    /// Null when the registry has no entry for the part's component name; the markup then shows the
    /// unregistered tag or nothing while the part is still streaming.
    /// </summary>
    private BitAiGenerativeComponent? _component;
    private BitAiGenerativeBindResult? _binding;
    private BitAiGenerativeUiPart? _boundPart;
    private BitAiGenerativeComponent? _boundComponent;
    /// <summary>
    /// Starts at -1 so the first part always binds, whatever version it carries.
    /// </summary>
    private int _boundVersion = -1;

    private readonly RenderFragment _renderComponent;

    /// <summary>
    /// Initializes a new <see cref="BitAiGenerativeUiView"/>.
    /// </summary>
    public BitAiGenerativeUiView()
    {
        // Cached once so each render passes the same delegate instance to the boundary rather than
        // a fresh lambda.
        _renderComponent = RenderComponent;
    }

    /// <summary>
    /// The cascaded parameters that are passed to the BitAiGenerativeUiView component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiGenerativeUiView")] public BitAiGenerativeUiViewParams? CascadingParameters { get; set; }

    /// <summary>
    /// Custom CSS classes for different parts of the generative UI renderer.
    /// </summary>
    [Parameter, ResetClassBuilder] public BitAiGenerativeUiViewClassStyles? Classes { get; set; }

    /// <summary>
    /// A generative UI message part.
    /// </summary>
    [Parameter, EditorRequired] public BitAiGenerativeUiPart Part { get; set; } = default!;

    /// <summary>
    /// Whether to display diagnostics for invalid or ignored model properties.
    /// </summary>
    [Parameter] public bool ShowBindingErrors { get; set; }

    /// <summary>
    /// Custom CSS styles for different parts of the generative UI renderer.
    /// </summary>
    [Parameter, ResetStyleBuilder] public BitAiGenerativeUiViewClassStyles? Styles { get; set; }

    /// <inheritdoc/>
    protected override string RootElementClass => "bit-aiguv";

    /// <inheritdoc/>
    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
    }

    /// <inheritdoc/>
    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        // The component is looked up again on every parameter set, so a registry that starts
        // knowing the name later is picked up on the next render.
        _component = this.GetAiService<IBitAiGenerativeUiRegistry>()?.Find(Part.ComponentName);

        // Props are rebound only when the part instance, the resolved component or the part
        // version changes; an unchanged part keeps its earlier binding and diagnostics.
        if (_component is not null && (!ReferenceEquals(_boundPart, Part) || !ReferenceEquals(_boundComponent, _component) || _boundVersion != Part.Version))
        {
            _boundPart = Part;
            _boundComponent = _component;
            _boundVersion = Part.Version;
            _binding = BitAiGenerativePropsBinder.Bind(_component, Part.Props);
        }

        base.OnParametersSet();
    }

    /// <summary>
    /// Diagnostics stay hidden while the part is streaming, since props that are still arriving
    /// would show as missing or unreadable.
    /// </summary>
    private bool _ShowsBindingErrors => ShowBindingErrors && _binding is { } binding && !Part.IsStreaming
        && (binding.Failures.Count > 0 || binding.IgnoredProperties.Count > 0);

    private string FailureText(BitAiGenerativeBindError failure)
    {
        return failure.Kind switch
        {
            BitAiGenerativeBindErrorKind.Missing => Strings.MissingProperty(failure.PropertyName, failure.ComponentName ?? Part.ComponentName),
            _ => Strings.UnreadableProperty(failure.PropertyName, TypeName(failure.ExpectedType))
        };
    }

    /// <summary>
    /// Gives a short readable name for a type in diagnostics; null yields an empty string.
    /// </summary>
    private static string TypeName(Type? type)
    {
        if (type is null)
        {
            return string.Empty;
        }

        // Nullable wrappers are unwrapped so int? reads as "Int32".
        type = Nullable.GetUnderlyingType(type) ?? type;
        var name = type.Name;
        var genericMarker = name.IndexOf('`');

        // Generic arity is cut off, so List`1 reads as "List".
        return genericMarker < 0 ? name : name[..genericMarker];
    }

    private void RenderComponent(RenderTreeBuilder builder)
    {
        // Nothing is rendered until a component is resolved and its props are bound.
        if (_component is null || _binding is null)
        {
            return;
        }

        builder.OpenComponent(0, _component.ComponentType);
        // Keyed on the bound part so a new part gets a new component instance instead of reusing
        // state from the old one.
        builder.SetKey(_boundPart);

        foreach (var (name, value) in _binding.Parameters)
        {
            // Every parameter shares sequence number 1 because they come from a dictionary whose
            // size varies.
            builder.AddComponentParameter(1, name, value);
        }

        builder.CloseComponent();
    }
}
