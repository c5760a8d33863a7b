/*
 * Assigns the image view's parameters in the same way as BitAiGenerativeUiView and renders the
 * image part as a figure. BuildRenderTree resolves Part.Url through BitAiSafeUrls.Image and lets
 * DecideImage choose between showing the image, offering a load button, or falling back to the alt
 * text. The button's click runs LoadImage, which stores the resolved URL in _loaded and sets
 * _focusImage. The next render then finds _loaded equal to the resolved URL, and
 * OnAfterRenderAsync moves focus onto the image captured in _image.
 */
namespace Bit.BlazorUI;

public partial class BitAiImagePartView
{
    /// <inheritdoc />
    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    public override async Task SetParametersAsync(ParameterView parameters)
    {
        // Cleared on each call so that IsSetByMarkup and CascadingParameters reflect only the
        // parameters of this call.
        __assignedParameters.Clear();
        CascadingParameters = null;

        var parametersDictionary = TakeParametersDictionary(parameters);

        foreach (var parameter in parametersDictionary)
        {
            switch (parameter.Key)
            {
                case "Classes":
                    __assignedParameters.Add("Classes");
                    var classesValue = (BitAiImagePartViewClassStyles?)parameter.Value;
                    // BitAiImagePartViewClassStyles does not override Equals, so only a different
                    // object resets the builder; mutating the current one does not.
                    var classesChanged = !EqualityComparer<BitAiImagePartViewClassStyles?>.Default.Equals(Classes, classesValue);
                    Classes = classesValue;
                    if (classesChanged)
                    {
                        ClassBuilder.Reset();
                    }
                    parametersDictionary.Remove(parameter.Key);
                    break;
                case "Part":
                    __assignedParameters.Add("Part");
                    var partValue = (BitAiImagePart)parameter.Value;
                    Part = partValue;
                    parametersDictionary.Remove(parameter.Key);
                    break;
                case "Styles":
                    __assignedParameters.Add("Styles");
                    var stylesValue = (BitAiImagePartViewClassStyles?)parameter.Value;
                    var stylesChanged = !EqualityComparer<BitAiImagePartViewClassStyles?>.Default.Equals(Styles, stylesValue);
                    Styles = stylesValue;
                    if (stylesChanged)
                    {
                        StyleBuilder.Reset();
                    }
                    parametersDictionary.Remove(parameter.Key);
                    break;
                case "CascadingParameters":
                    __assignedParameters.Add("CascadingParameters");
                    var cascadingParametersValue = (BitAiImagePartViewParams)parameter.Value;
                    CascadingParameters = cascadingParametersValue;
                    parametersDictionary.Remove(parameter.Key);
                    break;
            }
        }

        // Entries no case consumed are kept in ParametersCache, while the base receives an empty
        // view.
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
        var resolved = BitAiSafeUrls.Image(Part.Url);
        // True only after LoadImage stored exactly this resolved URL; if Part.Url later resolves
        // to a different URL, loaded turns false again and the decision is made afresh.
        var loaded = _loaded == resolved;
        __builder.OpenElement(0, "figure");
        __builder.AddMultipleAttributes(1, TypeCheck(HtmlAttributes));
        __builder.AddAttribute(2, "id", _Id);
        __builder.AddAttribute(3, "style", StyleBuilder.Value);
        __builder.AddAttribute(4, "class", ClassBuilder.Value);
        __builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        __builder.AddElementReferenceCapture(6, __value => RootElement = __value);
        switch (DecideImage(resolved, loaded))
        {
            case BitAiImageDecision.Show:
                __builder.OpenElement(7, "img");
                __builder.AddAttribute(8, "loading", "lazy");
                __builder.AddAttribute(9, "decoding", "async");
                __builder.AddAttribute(10, "width", Part.Width);
                __builder.AddAttribute(11, "height", Part.Height);
                __builder.AddAttribute(12, "src", resolved);
                __builder.AddAttribute(13, "alt", Part.Alt ?? string.Empty);
                // Only an image the user chose to load gets tabindex -1, which lets FocusAsync
                // reach it; otherwise the null value leaves the attribute out.
                __builder.AddAttribute(14, "tabindex", loaded ? "-1" : null);
                __builder.AddAttribute(15, "style", Styles?.Image);
                __builder.AddAttribute(16, "class", $"bit-aiipv-img {Classes?.Image}");
                // FocusImageAsync skips focusing while this reference has no Id, that is, before
                // the element has been captured.
                __builder.AddElementReferenceCapture(17, __value => _image = __value);
                __builder.CloseElement();
                break;
            case BitAiImageDecision.AskFirst:
                __builder.OpenComponent<BitActionButton>(18);
                __builder.AddComponentParameter(19, "IconName", "Photo2");
                __builder.AddComponentParameter(20, "Title", TypeCheck(resolved));
                // The lambda captures this render's resolved URL, so the click loads the same
                // address shown in the button's title.
                __builder.AddComponentParameter(21, "OnClick", TypeCheck(EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadImage(resolved))));
                __builder.AddComponentParameter(22, "Classes", TypeCheck(ImagePlaceholderClasses));
                __builder.AddComponentParameter(23, "Styles", TypeCheck(Styles?.ImagePlaceholder));
                __builder.AddAttribute(24, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    // Blank or whitespace alt text falls back to ImageHostOf(resolved) for the
                    // label; for example, an Alt of three spaces uses the host instead.
                    __builder2.AddContent(25, Strings.LoadImage(string.IsNullOrWhiteSpace(Part.Alt) ? ImageHostOf(resolved) : Part.Alt));
                }));
                __builder.CloseComponent();
                break;
            default:
                // Any other decision shows only the alt text, and nothing at all when it is blank,
                // leaving at most the caption.
                if (!string.IsNullOrWhiteSpace(Part.Alt))
                {
                    __builder.OpenElement(26, "span");
                    __builder.AddAttribute(27, "style", Styles?.BlockedImage);
                    __builder.AddAttribute(28, "class", $"bit-aiipv-imb {Classes?.BlockedImage}");
                    __builder.AddContent(29, Part.Alt);
                    __builder.CloseElement();
                }
                break;
        }

        // The pattern requires a non-null caption of length above zero, so an empty caption is
        // skipped while a whitespace-only one is still rendered.
        if (Part.Caption is { Length: > 0 } caption)
        {
            __builder.OpenElement(30, "figcaption");
            __builder.AddAttribute(31, "style", Styles?.Caption);
            __builder.AddAttribute(32, "class", $"bit-aiipv-cap {Classes?.Caption}");
            __builder.AddContent(33, caption);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
