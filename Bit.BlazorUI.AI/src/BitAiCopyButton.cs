/*
 * Renders an icon button that copies Content to the clipboard through a JavaScript call and then
 * shows a confirmation state for ConfirmationDuration. A click runs HandleOnClick, which awaits
 * the copy, sets _copied, raises OnCopied and starts a reusable timer whose callback clears
 * _copied again. BuildRenderTree reads _copied to switch the icon, the button classes, the tooltip
 * and accessible name, and the text of a polite live region. Known parameters are assigned and
 * tracked in SetParametersAsync, the rest go to ParametersCache, and a cascaded params object may
 * update the component afterwards.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Bit.BlazorUI;

/// <summary>
/// A small icon button that copies an arbitrary string to the clipboard.
/// </summary>
public class BitAiCopyButton : BitAiComponentBase
{
    /// <summary>
    /// Names of the parameters supplied in the current SetParametersAsync pass; read by
    /// IsSetByMarkup.
    /// </summary>
    private readonly HashSet<string> __assignedParameters = new();

    /// <summary>
    /// True from a successful copy until the reset timer's callback clears it.
    /// </summary>
    private bool _copied;
    /// <summary>
    /// Created on the first successful copy, reused for later ones, and disposed with the
    /// component.
    /// </summary>
    private BitAiTimer? _resetTimer;
    /// <summary>
    /// Cache of the button classes merged with the copy icon classes, used only while _copied is
    /// false.
    /// </summary>
    private BitAiIconClassesCache<BitButtonClassStyles> _copyClasses;

    /// <summary>
    /// Used only for the clipboard call in HandleOnClick.
    /// </summary>
    [Inject] private IJSRuntime _js { get; set; } = default!;

    /// <summary>
    /// Use this cascading parameter to change the parameter values of the child Bit component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiCopyButton")]
    public BitAiCopyButtonParams? CascadingParameters { get; set; }

    /// <summary>
    /// The duration the button shows the check mark after copying. Defaults to 2 seconds.
    /// </summary>
    [Parameter]
    public TimeSpan ConfirmationDuration { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Custom CSS classes.
    /// </summary>
    [Parameter, ResetClassBuilder] public BitAiCopyButtonClassStyles? Classes { get; set; }

    /// <summary>
    /// The string to copy to the clipboard.
    /// </summary>
    [Parameter] public string? Content { get; set; }

    /// <summary>
    /// Label for accessibility. Defaults to 'Copy'.
    /// </summary>
    [Parameter] public string? Label { get; set; }

    /// <summary>
    /// Callback fired after the content is copied.
    /// </summary>
    [Parameter] public EventCallback OnCopied { get; set; }

    /// <summary>
    /// Whether to show the Label as visible. Always set as aria-label for accessibility.
    /// </summary>
    [Parameter] public bool ShowLabel { get; set; }

    /// <summary>
    /// Custom CSS styles.
    /// </summary>
    [Parameter, ResetStyleBuilder] public BitAiCopyButtonClassStyles? Styles { get; set; }

    protected override string RootElementClass => "bit-aicpb";

    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);
        base.OnParametersSet();
    }

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    /// <summary>
    /// While copied, the caller's Button classes are passed unchanged; otherwise the copy icon
    /// classes are combined with them through _copyClasses.
    /// </summary>
    private BitButtonClassStyles? ButtonClasses => _copied
        ? Classes?.Button
        : _copyClasses.Get("bit-icon-ai bit-icon-ai--Copy", Classes?.Button, BitAiIconClasses.With);

    private async Task HandleOnClick()
    {
        // The button is also rendered disabled in these cases; this guard covers a click that
        // arrives anyway.
        if (Disabled || Content is null) return;

        var success = await _js.BitAiCopyButtonCopy(Content);

        // A failed copy leaves the button unchanged, and a component disposed while the JavaScript
        // call was pending is not touched.
        if (!success || IsDisposed) return;

        _copied = true;
        // Constructed with InvokeAsync, the component's dispatcher for work that updates its
        // state.
        _resetTimer ??= new BitAiTimer(InvokeAsync);
        // Example: with the default two seconds, the check mark shows for about two seconds after
        // the copy, then this callback clears _copied and re-renders.
        _resetTimer.After(ConfirmationDuration, () =>
        {
            // Skips the update while the component is being torn down.
            if (IsDisposing) return;
            _copied = false;
            StateHasChanged();
        });

        await OnCopied.InvokeAsync();
        // Renders the copied state once OnCopied has completed.
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // One text serves as tooltip, accessible name and optional visible label: Strings.Copied
        // while copied, otherwise Label, or Strings.Copy when Label is null.
        var text = _copied ? Strings.Copied : (Label ?? Strings.Copy);
        // A null Content disables the button; an empty string still enables it.
        var isDisabled = Disabled || Content is null;

        builder.OpenElement(0, "span");
        builder.AddMultipleAttributes(1, DisabledAwareHtmlAttributes);
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "style", StyleBuilder.Value);
        builder.AddAttribute(4, "class", ClassBuilder.Value);
        builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        builder.AddElementReferenceCapture(6, element => RootElement = element);

        builder.OpenComponent<BitButton>(7);
        // Accept and Copy are the icon names for the copied and idle states.
        builder.AddComponentParameter(8, "IconName", _copied ? "Accept" : "Copy");
        builder.AddComponentParameter(9, "Variant", (BitVariant?)BitVariant.Text);
        builder.AddComponentParameter(10, "Class", "bit-btn-dft-ter");
        builder.AddComponentParameter(11, "Title", text);
        builder.AddComponentParameter(12, "AriaLabel", text);
        builder.AddComponentParameter(13, "Disabled", isDisabled);
        // The factory accepts a parameterless handler for an EventCallback<bool>.
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<bool>(this, HandleOnClick));
        // With ShowLabel false no child content is passed, leaving an icon-only button whose text
        // lives in Title and AriaLabel.
        builder.AddComponentParameter(15, "ChildContent", ShowLabel ? (RenderFragment)(labelBuilder => labelBuilder.AddContent(0, text)) : null);
        builder.AddComponentParameter(16, "Classes", ButtonClasses);
        builder.AddComponentParameter(17, "Styles", Styles?.Button);
        builder.CloseComponent();

        builder.AddMarkupContent(18, "\n\n    ");

        builder.OpenElement(19, "span");
        // A polite status region: its content is Strings.Copied only while copied and is emptied
        // again when the state resets.
        builder.AddAttribute(20, "role", "status");
        builder.AddAttribute(21, "aria-live", "polite");
        builder.AddAttribute(22, "style", Styles?.LiveRegion);
        // When Classes or its LiveRegion is null, the concatenation leaves only the built-in class
        // followed by a space.
        builder.AddAttribute(23, "class", "bit-aicpb-liv " + Classes?.LiveRegion);
        builder.AddContent(24, _copied ? Strings.Copied : null);
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Returns without touching the timer or the base when already disposed or when not called
        // for disposal.
        if (IsDisposed || !disposing) return;

        // Releases the reset timer before the base disposal.
        _resetTimer?.Dispose();

        await base.DisposeAsync(disposing);
    }

    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    public override async Task SetParametersAsync(ParameterView parameters)
    {
        // Reset before reading, so values omitted in this pass are neither reported as set nor
        // cascaded from the previous pass.
        __assignedParameters.Clear();
        CascadingParameters = null;

        // rest starts with every supplied parameter; handled keys are removed below, so only
        // unrecognised ones remain.
        var rest = TakeParametersDictionary(parameters);

        foreach (var param in rest)
        {
            switch (param.Key)
            {
                case "Classes":
                    __assignedParameters.Add("Classes");
                    var classes = (BitAiCopyButtonClassStyles?)param.Value;
                    // The class defines no equality of its own, so only a different instance
                    // resets the ClassBuilder.
                    var classesChanged = EqualityComparer<BitAiCopyButtonClassStyles?>.Default.Equals(Classes, classes) is false;
                    Classes = classes;
                    if (classesChanged) ClassBuilder.Reset();
                    rest.Remove(param.Key);
                    break;
                case "ConfirmationDuration":
                    __assignedParameters.Add("ConfirmationDuration");
                    // A null value becomes TimeSpan.Zero, not the two-second property default.
                    ConfirmationDuration = (TimeSpan)(param.Value ?? default(TimeSpan));
                    rest.Remove(param.Key);
                    break;
                case "Content":
                    __assignedParameters.Add("Content");
                    Content = (string?)param.Value;
                    rest.Remove(param.Key);
                    break;
                case "Label":
                    __assignedParameters.Add("Label");
                    Label = (string?)param.Value;
                    rest.Remove(param.Key);
                    break;
                case "OnCopied":
                    __assignedParameters.Add("OnCopied");
                    OnCopied = (EventCallback)(param.Value ?? default(EventCallback));
                    rest.Remove(param.Key);
                    break;
                case "ShowLabel":
                    __assignedParameters.Add("ShowLabel");
                    // A null value becomes false.
                    ShowLabel = param.Value is not null && (bool)param.Value;
                    rest.Remove(param.Key);
                    break;
                case "Styles":
                    __assignedParameters.Add("Styles");
                    var styles = (BitAiCopyButtonClassStyles?)param.Value;
                    var stylesChanged = EqualityComparer<BitAiCopyButtonClassStyles?>.Default.Equals(Styles, styles) is false;
                    Styles = styles;
                    if (stylesChanged) StyleBuilder.Reset();
                    rest.Remove(param.Key);
                    break;
                case "CascadingParameters":
                    __assignedParameters.Add("CascadingParameters");
                    CascadingParameters = (BitAiCopyButtonParams)param.Value!;
                    rest.Remove(param.Key);
                    break;
            }
        }

        // Unrecognised parameters reach the base only through ParametersCache, and the base runs
        // with an empty view.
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
/// Cascaded parameter set for BitAiCopyButton; it adds nothing beyond the common base parameters.
/// </summary>
public class BitAiCopyButtonParams : BitComponentBaseParams
{
    public void UpdateParameters(BitAiCopyButton bitAiCopyButton) => UpdateBaseParameters(bitAiCopyButton);
}

/// <summary>
/// CSS classes and styles for the BitAiCopyButton component.
/// </summary>
public class BitAiCopyButtonClassStyles
{
    /// <summary>
    /// CSS classes/styles for the root element.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// CSS classes/styles for the inner button.
    /// </summary>
    public BitButtonClassStyles? Button { get; set; }

    /// <summary>
    /// CSS classes/styles for the screen-reader live region announcing copy outcome.
    /// </summary>
    public string? LiveRegion { get; set; }
}
