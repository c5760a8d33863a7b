/*
 * Renders an anchor when Href is set and the link is enabled, and otherwise a type=button.
 * RelValue derives the rel attribute from Rel and Target. Clicks pass through HandleOnClick, which
 * suppresses OnClick while disabled.
 */
namespace Bit.BlazorUI;

/// <summary>A hyperlink, or a link-looking button when it has no Href.</summary>
public class BitLink : BitComponentBase
{
    [Parameter] public string? AriaDescription { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Href { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public bool NoColor { get; set; }
    [Parameter] public bool NoUnderline { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public bool PreventDefault { get; set; }
    [Parameter] public BitLinkRels? Rel { get; set; }
    [Parameter] public string? Target { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public bool Underlined { get; set; }

    protected override string RootElementClass => "bit-lnk";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Join(NoColor ? "bit-lnk-nco" : null, NoUnderline ? "bit-lnk-nud" : null, Underlined ? "bit-lnk-udl" : null));
    }

    /// <summary>
    /// An explicit Rel other than None maps only its NoOpener and NoReferrer flags: both set gives
    /// noopener and noreferrer joined. Without Rel, a "_blank" target still gets noopener; any
    /// other target gets no rel.
    /// </summary>
    internal static string? RelValue(BitLinkRels? rel, string? target)
    {
        if (rel is { } r && r != BitLinkRels.None)
        {
            return Join((r & BitLinkRels.NoOpener) != 0 ? "noopener" : null, (r & BitLinkRels.NoReferrer) != 0 ? "noreferrer" : null);
        }
        return target == "_blank" ? "noopener" : null;
    }

    private async Task HandleOnClick(MouseEventArgs e)
    {
        if (Disabled) return;
        await OnClick.InvokeAsync(e);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An anchor has no disabled attribute, so a disabled link is rendered as a disabled button
        // instead.
        var isAnchor = Href.HasValue(true) && Disabled is false;
        OpenRoot(builder, isAnchor ? "a" : "button");
        if (isAnchor)
        {
            builder.AddAttribute(8, "href", Href);
            builder.AddAttribute(9, "target", Target);
            builder.AddAttribute(10, "rel", RelValue(Rel, Target));
        }
        else
        {
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "disabled", Disabled);
        }
        builder.AddAttribute(13, "title", Title);
        builder.AddAttribute(14, "aria-description", AriaDescription);
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOnClick));
        // PreventDefault is applied as an attribute of the element, not within the handler.
        builder.AddEventPreventDefaultAttribute(16, "onclick", PreventDefault);
        builder.AddContent(17, ChildContent);
        AddIcon(builder, 18, IconName, "bit-lnk-ico");
        builder.CloseElement();
    }
}
