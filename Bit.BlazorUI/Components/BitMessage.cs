/*
 * Renders a notice whose color sets both its classes and its role. It shows an icon (IconName or a
 * color-based default), an optional bold title, the content, optional actions and, when
 * Dismissible, a dismiss button. Dismissing only raises OnDismiss; the component keeps rendering
 * until its parent removes it.
 */
namespace Bit.BlazorUI;

/// <summary>A colored notice with an icon, a title, content, actions and an optional dismiss button.</summary>
public class BitMessage : BitComponentBase
{
    [Parameter] public RenderFragment? Actions { get; set; }
    [Parameter] public bool AutoMultiline { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitMessageClassStyles? Classes { get; set; }
    [Parameter] public BitColor? Color { get; set; }
    [Parameter] public string? DismissAriaLabel { get; set; }
    [Parameter] public bool Dismissible { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public bool Multiline { get; set; }
    [Parameter] public bool NoWrap { get; set; }
    [Parameter] public EventCallback OnDismiss { get; set; }
    [Parameter] public BitSize? Size { get; set; }
    [Parameter] public BitMessageClassStyles? Styles { get; set; }
    [Parameter] public bool Tinted { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public BitVariant? Variant { get; set; }

    /// <summary>
    /// A missing Color counts as Info, for the class, the role and the default icon alike.
    /// </summary>
    private BitColor TheColor => Color ?? BitColor.Info;

    protected override string RootElementClass => "bit-msg";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => $"bit-msg-{Lower(Variant ?? BitVariant.Fill)} bit-clr-{Lower(TheColor)}")
                    .Register(() => Join(Tinted ? "bit-msg-tnt" : null, Multiline || AutoMultiline ? "bit-msg-mln" : null, NoWrap ? "bit-msg-nwr" : null));
    }

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    /// <summary>
    /// Error maps to ErrorBadge, both warning levels to Warning, Success to CompletedSolid, and
    /// every other color to Info.
    /// </summary>
    private string DefaultIcon => TheColor switch
    {
        BitColor.Error => BitIconName.ErrorBadge,
        BitColor.Warning or BitColor.SevereWarning => BitIconName.Warning,
        BitColor.Success => BitIconName.CompletedSolid,
        _ => BitIconName.Info
    };

    private async Task HandleOnDismiss()
    {
        // A disabled message raises no OnDismiss; the button is also rendered disabled.
        if (Disabled) return;
        await OnDismiss.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        // Error and both warning colors get role alert, which assistive technology announces at
        // once; the others get role status.
        builder.AddAttribute(8, "role", TheColor is BitColor.Error or BitColor.Warning or BitColor.SevereWarning ? "alert" : "status");
        // IconName, when given, replaces the color-based default. The icon starts at sequence 9,
        // and the content container starts at 13.
        AddIcon(builder, 9, IconName ?? DefaultIcon, Join("bit-msg-icn", Classes?.Icon), Styles?.Icon);
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", Join("bit-msg-cnt", Classes?.ContentContainer));
        // The title element is rendered only when Title has a value, so no empty heading appears.
        if (Title.HasValue(true))
        {
            builder.OpenElement(15, "strong");
            builder.AddAttribute(16, "class", Join("bit-msg-ttl", Classes?.Title));
            builder.AddContent(17, Title);
            builder.CloseElement();
        }
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", Join("bit-msg-txt", Classes?.Content));
        builder.AddContent(20, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
        if (Actions is not null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", Join("bit-msg-act", Classes?.Actions));
            builder.AddContent(23, Actions);
            builder.CloseElement();
        }
        // The dismiss button is the only way this component raises OnDismiss.
        if (Dismissible)
        {
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", Join("bit-msg-dsm", Classes?.DismissButton));
            // Without DismissAriaLabel, the button is announced as "Dismiss".
            builder.AddAttribute(27, "aria-label", DismissAriaLabel ?? "Dismiss");
            builder.AddAttribute(28, "disabled", Disabled);
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create(this, HandleOnDismiss));
            AddIcon(builder, 30, BitIconName.Cancel, Classes?.DismissIcon);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/// <summary>
/// Per-part CSS classes. BitMessage reads Root, Icon, ContentContainer, Title, Content, Actions,
/// DismissButton and DismissIcon from Classes, and Root and Icon from Styles.
/// </summary>
public class BitMessageClassStyles
{
    public string? Root { get; set; }
    public string? RootContainer { get; set; }
    public string? Container { get; set; }
    public string? IconContainer { get; set; }
    public string? Icon { get; set; }
    public string? IconLabel { get; set; }
    public string? ContentContainer { get; set; }
    public string? ContentWrapper { get; set; }
    public string? Title { get; set; }
    public string? Content { get; set; }
    public string? Actions { get; set; }
    public string? ExpanderButton { get; set; }
    public string? ExpanderIcon { get; set; }
    public string? DismissButton { get; set; }
    public string? DismissIcon { get; set; }
    public string? AutoDismissProgress { get; set; }
    public string? AutoDismissProgressBar { get; set; }
}
