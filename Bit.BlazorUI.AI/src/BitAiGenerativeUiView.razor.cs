/*
 * Feeds parameters into the generative UI view and draws its markup from the state that
 * OnParametersSet prepared. SetParametersAsync takes each known parameter out of the incoming
 * dictionary and records its name for IsSetByMarkup. It resets the class or style builder only
 * when the Classes or Styles object changes, and hands the leftover entries to the base class
 * through ParametersCache. BuildRenderTree then reads _component and _binding: without a
 * registered component it shows a warning tag once streaming ends. Otherwise it hosts the bound
 * component inside a BitAiRendererBoundary and can list binding diagnostics beneath it.
 */
namespace Bit.BlazorUI;

public partial class BitAiGenerativeUiView
{
    /// <inheritdoc />
    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    public override async Task SetParametersAsync(ParameterView parameters)
    {
        // Both are reset on every call, so IsSetByMarkup reflects only this call's parameters, and
        // a cascade that is no longer supplied leaves CascadingParameters null instead of keeping
        // the previous value.
        __assignedParameters.Clear();
        CascadingParameters = null;

        var parametersDictionary = TakeParametersDictionary(parameters);

        // Every case removes its key once handled, so after the loop the dictionary holds only the
        // entries this class did not consume.
        foreach (var parameter in parametersDictionary)
        {
            switch (parameter.Key)
            {
                case "Classes":
                    __assignedParameters.Add("Classes");
                    var classesValue = (BitAiGenerativeUiViewClassStyles?)parameter.Value;
                    // BitAiGenerativeUiViewClassStyles does not override Equals, so this compares
                    // references: assigning a new object resets the builder, while changing
                    // properties on the same instance does not.
                    var classesChanged = !EqualityComparer<BitAiGenerativeUiViewClassStyles?>.Default.Equals(Classes, classesValue);
                    Classes = classesValue;
                    if (classesChanged)
                    {
                        ClassBuilder.Reset();
                    }
                    parametersDictionary.Remove(parameter.Key);
                    break;
                case "Part":
                    __assignedParameters.Add("Part");
                    var partValue = (BitAiGenerativeUiPart)parameter.Value;
                    Part = partValue;
                    parametersDictionary.Remove(parameter.Key);
                    break;
                case "ShowBindingErrors":
                    __assignedParameters.Add("ShowBindingErrors");
                    // A null value becomes false rather than failing the cast to bool.
                    var showBindingErrorsValue = parameter.Value is null ? default : (bool)parameter.Value;
                    ShowBindingErrors = showBindingErrorsValue;
                    parametersDictionary.Remove(parameter.Key);
                    break;
                case "Styles":
                    __assignedParameters.Add("Styles");
                    var stylesValue = (BitAiGenerativeUiViewClassStyles?)parameter.Value;
                    var stylesChanged = !EqualityComparer<BitAiGenerativeUiViewClassStyles?>.Default.Equals(Styles, stylesValue);
                    Styles = stylesValue;
                    if (stylesChanged)
                    {
                        StyleBuilder.Reset();
                    }
                    parametersDictionary.Remove(parameter.Key);
                    break;
                case "CascadingParameters":
                    __assignedParameters.Add("CascadingParameters");
                    var cascadingParametersValue = (BitAiGenerativeUiViewParams)parameter.Value;
                    CascadingParameters = cascadingParametersValue;
                    parametersDictionary.Remove(parameter.Key);
                    break;
            }
        }

        // The entries no case handled are kept in ParametersCache, and the base receives an empty
        // view in place of the original one.
        ParametersCache = parametersDictionary;
        await base.SetParametersAsync(ParameterView.Empty);
    }

    private readonly HashSet<string> __assignedParameters = [];

    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    private protected override bool IsSetByMarkup(string name) =>
        __assignedParameters.Contains(name) || base.IsSetByMarkup(name);

    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    private protected override IBitComponentParams? CascadedParams => CascadingParameters;

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddMultipleAttributes(1, TypeCheck(HtmlAttributes));
        __builder.AddAttribute(2, "id", _Id);
        __builder.AddAttribute(3, "style", StyleBuilder.Value);
        __builder.AddAttribute(4, "class", ClassBuilder.Value);
        __builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        __builder.AddElementReferenceCapture(6, __value => RootElement = __value);
        // _component is null when no registry service is available or its Find returns nothing for
        // Part.ComponentName.
        if (_component is null)
        {
            // While the part is still streaming the root stays empty, so the warning tag appears
            // only after streaming has ended.
            if (!Part.IsStreaming)
            {
                var title = Strings.ComponentNotRegistered(Part.ComponentName);
                __builder.OpenComponent<BitTag>(7);
                __builder.AddComponentParameter(8, "Text", TypeCheck(Part.ComponentName));
                __builder.AddComponentParameter(9, "Title", TypeCheck(title));
                __builder.AddComponentParameter(10, "AriaLabel", TypeCheck(title));
                __builder.AddComponentParameter(11, "IconName", "Warning");
                __builder.AddComponentParameter(12, "Color", TypeCheck(BitColor.Warning));
                __builder.AddComponentParameter(13, "Variant", TypeCheck(BitVariant.Outline));
                __builder.AddComponentParameter(14, "Size", TypeCheck(BitSize.Small));
                __builder.AddComponentParameter(15, "Class", "bit-aiguv-unr");
                __builder.AddComponentParameter(16, "Classes", TypeCheck(Classes?.Unregistered));
                __builder.AddComponentParameter(17, "Styles", TypeCheck(Styles?.Unregistered));
                __builder.CloseComponent();
            }
        }
        else
        {
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "style", Styles?.Content);
            __builder.AddAttribute(20, "class", $"bit-aiguv-cnt {Classes?.Content}");
            // The boundary receives the cached _renderComponent delegate made in the constructor,
            // so every render passes the same fragment instance; RenderComponent itself draws
            // nothing while _binding is null.
            __builder.OpenComponent<BitAiRendererBoundary>(21);
            __builder.AddComponentParameter(22, "Label", TypeCheck(Strings.ComponentFailed(Part.ComponentName)));
            __builder.AddAttribute(23, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(24, _renderComponent);
            }));
            __builder.CloseComponent();
            __builder.CloseElement();

            // _ShowsBindingErrors also proves _binding is non-null here. For example, with
            // ShowBindingErrors true, a finished part, zero failures and two ignored properties,
            // the block holds two info tags and no error tags.
            if (_ShowsBindingErrors)
            {
                __builder.OpenElement(25, "div");
                __builder.AddAttribute(26, "style", Styles?.Diagnostics);
                __builder.AddAttribute(27, "class", $"bit-aiguv-dgn {Classes?.Diagnostics}");

                // Failures come first as error tags. FailureText picks the missing-property
                // message for Missing and, for every other kind, the unreadable-property message
                // with a short type name; Detail goes to the tooltip.
                foreach (var failure in _binding.Failures)
                {
                    __builder.OpenComponent<BitTag>(28);
                    __builder.AddComponentParameter(29, "Text", TypeCheck(FailureText(failure)));
                    __builder.AddComponentParameter(30, "Title", TypeCheck(failure.Detail));
                    __builder.AddComponentParameter(31, "Color", TypeCheck(BitColor.Error));
                    __builder.AddComponentParameter(32, "Variant", TypeCheck(BitVariant.Outline));
                    __builder.AddComponentParameter(33, "Size", TypeCheck(BitSize.Small));
                    __builder.AddComponentParameter(34, "Class", "bit-aiguv-err");
                    __builder.AddComponentParameter(35, "Classes", TypeCheck(Classes?.Error));
                    __builder.AddComponentParameter(36, "Styles", TypeCheck(Styles?.Error));
                    __builder.CloseComponent();
                }

                // Ignored properties follow as info tags that all share the same hint text as
                // their tooltip.
                foreach (var ignored in _binding.IgnoredProperties)
                {
                    __builder.OpenComponent<BitTag>(37);
                    __builder.AddComponentParameter(38, "Text", TypeCheck(Strings.IgnoredProperty(ignored)));
                    __builder.AddComponentParameter(39, "Title", TypeCheck(Strings.IgnoredPropertyHint));
                    __builder.AddComponentParameter(40, "Color", TypeCheck(BitColor.Info));
                    __builder.AddComponentParameter(41, "Variant", TypeCheck(BitVariant.Outline));
                    __builder.AddComponentParameter(42, "Size", TypeCheck(BitSize.Small));
                    __builder.AddComponentParameter(43, "Class", "bit-aiguv-ign");
                    __builder.AddComponentParameter(44, "Classes", TypeCheck(Classes?.Ignored));
                    __builder.AddComponentParameter(45, "Styles", TypeCheck(Styles?.Ignored));
                    __builder.CloseComponent();
                }

                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
    }
}
