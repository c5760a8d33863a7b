/*
 * Renders a button that flips a Checked flag on click and reports it through aria-pressed. A click
 * raises CheckedChanged and then OnClick, both with the new state. While Loading, clicks are
 * ignored and a spinner replaces the icon. The state also picks the title and, when no AriaLabel
 * is given, the aria-label, and it adds the checked class and style from Classes and Styles.
 */
namespace Bit.BlazorUI;

/// <summary>A button that keeps an on/off state (aria-pressed).</summary>
public class BitToggleButton : BitComponentBase
{
    [Parameter] public bool Checked { get; set; }
    [Parameter] public EventCallback<bool> CheckedChanged { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitToggleButtonClassStyles? Classes { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public bool Loading { get; set; }
    [Parameter] public string? OffAriaLabel { get; set; }
    [Parameter] public string? OffTitle { get; set; }
    [Parameter] public string? OnAriaLabel { get; set; }
    /// <summary>Raised on a click with the new checked state.</summary>
    [Parameter] public EventCallback<bool> OnClick { get; set; }
    [Parameter] public string? OnTitle { get; set; }
    [Parameter] public BitToggleButtonClassStyles? Styles { get; set; }
    [Parameter] public BitVariant? Variant { get; set; }

    protected override string RootElementClass => "bit-tgb";

    protected override void RegisterCssClasses()
    {
        // Root classes come first, then the shared button classes for the variant (Fill when
        // unset), then the checked classes, but only while Checked.
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => $"bit-btn bit-btn-{Lower(Variant ?? BitVariant.Fill)}")
                    .Register(() => Checked ? Join("bit-tgb-chk", Classes?.Checked) : null);
    }

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root).Register(() => Checked ? Styles?.Checked : null);

    private async Task HandleOnClick()
    {
        if (Disabled || Loading) return;

        // Checked is flipped locally before the callbacks, so the next render shows the new state
        // even if the parent does not bind it back.
        Checked = !Checked;
        await CheckedChanged.InvokeAsync(Checked);
        await OnClick.InvokeAsync(Checked);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "disabled", Disabled);
        builder.AddAttribute(10, "aria-pressed", Checked ? "true" : "false");
        // An explicit AriaLabel takes precedence over the per-state labels.
        builder.AddAttribute(11, "aria-label", AriaLabel ?? (Checked ? OnAriaLabel : OffAriaLabel));
        builder.AddAttribute(12, "title", Checked ? OnTitle : OffTitle);
        builder.AddAttribute(13, "aria-busy", Loading ? "true" : null);
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create(this, HandleOnClick));
        if (Loading)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", Join("bit-spn", Classes?.Spinner));
            builder.CloseElement();
        }
        else if (IconName.HasValue(true) || Classes?.Icon is not null)
        {
            builder.OpenElement(17, "i");
            // The icon element renders when IconName or a custom icon class is given; with only
            // the class, the element carries that class alone.
            builder.AddAttribute(18, "class", Join(IconName.HasValue(true) ? $"bit-icon bit-icon--{IconName}" : null, Classes?.Icon));
            builder.AddAttribute(19, "style", Styles?.Icon);
            builder.AddAttribute(20, "aria-hidden", "true");
            builder.CloseElement();
        }
        if (ChildContent is not null)
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", Classes?.Text);
            builder.AddContent(23, ChildContent);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

public class BitToggleButtonClassStyles
{
    public string? Root { get; set; }
    public string? CheckMark { get; set; }
    public string? Icon { get; set; }
    public string? Checked { get; set; }
    public string? HiddenContent { get; set; }
    public string? LoadingContainer { get; set; }
    public string? LoadingLabel { get; set; }
    public string? Spinner { get; set; }
    public string? Text { get; set; }
}
