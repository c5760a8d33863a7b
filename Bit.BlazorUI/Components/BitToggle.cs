/*
 * Renders an on/off switch as a button with role switch, plus an optional label, state text and
 * description. A click flips Value, then raises ValueChanged and OnChange in that order. With
 * AutoLoading on, the control counts as loading while those callbacks run and ignores further
 * clicks. Classes and aria attributes are recomputed from the parameters on each render.
 */
namespace Bit.BlazorUI;

/// <summary>An on/off switch with a label, a description and on/off texts.</summary>
public class BitToggle : BitComponentBase
{
    /// <summary>
    /// This flag is true only while the change callbacks of an AutoLoading click are awaited.
    /// </summary>
    private bool _autoLoading;

    [Parameter] public bool AutoLoading { get; set; }
    [Parameter] public BitColor? Color { get; set; }
    [Parameter] public bool? DefaultValue { get; set; }
    [Parameter] public string? Description { get; set; }
    [Parameter] public RenderFragment? DescriptionTemplate { get; set; }
    [Parameter] public bool FullWidth { get; set; }
    [Parameter] public bool Inline { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool Loading { get; set; }
    [Parameter] public string? OffText { get; set; }
    [Parameter] public EventCallback<bool> OnChange { get; set; }
    [Parameter] public string? OnText { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public BitSize? Size { get; set; }
    [Parameter] public bool Value { get; set; }
    [Parameter] public EventCallback<bool> ValueChanged { get; set; }

    private bool IsLoading => Loading || _autoLoading;

    private bool HasDescription => DescriptionTemplate is not null || Description.HasValue(true);

    protected override string RootElementClass => "bit-tgl";

    protected override void RegisterCssClasses()
    {
        // Color falls back to Primary, so a color class is always present.
        ClassBuilder.Register(() => $"bit-clr-{Lower(Color ?? BitColor.Primary)}")
                    .Register(() => Size is { } s ? $"bit-tgl-{Lower(s)}" : null)
                    .Register(() => Join(Value ? "bit-tgl-chk" : null, Inline ? "bit-tgl-inl" : null, FullWidth ? "bit-tgl-ful" : null));
    }

    protected override void OnInitialized()
    {
        // DefaultValue seeds Value only when the markup does not set Value itself, and only once,
        // at initialization.
        if (DefaultValue is { } value && IsSetByMarkup(nameof(Value)) is false) Value = value;
        base.OnInitialized();
    }

    private async Task HandleOnClick()
    {
        // A click is blocked while disabled, read-only or loading, and loading includes an
        // AutoLoading click still in progress.
        if (Disabled || ReadOnly || IsLoading) return;

        Value = !Value;
        if (AutoLoading) _autoLoading = true;
        try
        {
            await ValueChanged.InvokeAsync(Value);
            await OnChange.InvokeAsync(Value);
        }
        finally
        {
            // The flag is reset in finally so a throwing callback cannot leave the switch stuck as
            // loading.
            _autoLoading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "div");
        if (Label.HasValue(true))
        {
            builder.OpenElement(8, "label");
            builder.AddAttribute(9, "id", $"{_Id}-label");
            builder.AddAttribute(10, "for", $"{_Id}-button");
            builder.AddAttribute(11, "class", "bit-tgl-lbl");
            builder.AddContent(12, Label);
            builder.CloseElement();
        }
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "id", $"{_Id}-button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "role", "switch");
        builder.AddAttribute(17, "class", "bit-tgl-btn");
        builder.AddAttribute(18, "aria-checked", Value ? "true" : "false");
        builder.AddAttribute(19, "aria-label", Label.HasValue(true) ? null : AriaLabel);
        builder.AddAttribute(20, "aria-readonly", ReadOnly ? "true" : null);
        builder.AddAttribute(21, "aria-busy", IsLoading ? "true" : null);
        builder.AddAttribute(22, "aria-describedby", HasDescription ? $"{_Id}-desc" : null);
        builder.AddAttribute(23, "disabled", Disabled);
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create(this, HandleOnClick));
        builder.AddMarkupContent(25, "<span class=\"bit-tgl-thm\"></span>");
        builder.CloseElement();
        // The text for the current state is shown; a null text renders no span, while an empty
        // string still renders one.
        if ((Value ? OnText : OffText) is { } stateText)
        {
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "bit-tgl-stt");
            builder.AddContent(28, stateText);
            builder.CloseElement();
        }
        if (HasDescription)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "id", $"{_Id}-desc");
            builder.AddAttribute(31, "class", "bit-tgl-dsc");
            // A template wins over the Description string when both are set.
            if (DescriptionTemplate is not null) builder.AddContent(32, DescriptionTemplate);
            else builder.AddContent(33, Description);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
