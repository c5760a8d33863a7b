/*
 * Renders a section heading whose text is a link that copies that section's absolute address to
 * the clipboard, and scrolls the heading into view when the page opens on its fragment. The render
 * methods nest: BuildRenderTree wraps BuildTitleContent, which wraps BuildLinkContent. Copy flips
 * the shared isCopied flag, which switches the link icon to a check mark and fills the status text
 * until the delay ends.
 */
using Bit.Butil;
using Bit.BlazorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

public class AppHomeBandTitle : ComponentBase
{
    /// <summary>
    /// How long the copied icon and status text stay visible after a successful copy.
    /// </summary>
    private const int CopiedMilliseconds = 2000;
    /// <summary>
    /// Set by the element reference capture on the empty anchor span, so it is only usable after a
    /// render, which is why scrolling happens in OnAfterRenderAsync.
    /// </summary>
    private ElementReference target;
    private bool isCopied;

    [Inject] private Bit.Butil.Clipboard clipboard { get; set; } = default!;
    [Inject] private NavigationManager navigationManager { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> Localizer { get; set; } = default!;

    [Parameter, EditorRequired] public string Anchor { get; set; } = default!;
    [Parameter, EditorRequired] public string Text { get; set; } = default!;
    [Parameter] public string Element { get; set; } = "h3";

    /// <summary>
    /// Relative href for the link. For a current URI with path "/home", query "?x=1" and Anchor
    /// "pricing", this yields "/home?x=1#pricing", dropping any fragment already present.
    /// </summary>
    private string Address
        => new Uri(navigationManager.Uri).PathAndQuery + "#" + Anchor;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        // Scrolls only once, on the first render, and only when the URL fragment exactly matches
        // this heading's anchor, so later re-renders never move the page.
        if (firstRender && new Uri(navigationManager.Uri).Fragment == "#" + Anchor)
        {
            await target.ScrollIntoView();
        }
    }

    private async Task Copy()
    {
        // Copies an absolute address: everything before the first '#' of the current URI, then '#'
        // and the anchor, so an existing "#faq" is replaced by "#pricing".
        var sectionUri = navigationManager.Uri.Split('#', StringSplitOptions.None)[0] + "#" + Anchor;
        try
        {
            await clipboard.WriteText(sectionUri);
        }
        catch (Microsoft.JSInterop.JSException)
        {
            // A failed clipboard write leaves isCopied false, so no confirmation is shown.
            return;
        }

        isCopied = true;
        // Re-renders right away so the check mark and status text appear during the delay. The
        // reset below is rendered when the event callback's task completes.
        StateHasChanged();

        await Task.Delay(CopiedMilliseconds);

        isCopied = false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BitText>(0);
        builder.AddComponentParameter(1, "Typography", (BitTypography?)BitTypography.H4);
        builder.AddComponentParameter(2, "Element", Element);
        builder.AddComponentParameter(3, "Id", "ah-" + Anchor + "-title");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildTitleContent);
        builder.CloseComponent();
    }

    private void BuildTitleContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "id", Anchor);
        builder.AddAttribute(7, "class", "ahb-target");
        builder.AddElementReferenceCapture(8, reference => target = reference);
        builder.CloseElement();
        builder.AddMarkupContent(9, " ");

        builder.OpenComponent<BitLink>(10);
        builder.AddComponentParameter(11, "Href", Address);
        // The click only copies; the browser does not follow the href.
        builder.AddComponentParameter(12, "PreventDefault", true);
        builder.AddComponentParameter(13, "NoColor", true);
        builder.AddComponentParameter(14, "NoUnderline", true);
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Copy));
        builder.AddComponentParameter(16, "Title", (string)Localizer["AppHomeCopySectionLink"]);
        builder.AddComponentParameter(17, "AriaDescription", (string)Localizer["AppHomeCopySectionLink"]);
        builder.AddAttribute(18, "ChildContent", (RenderFragment)BuildLinkContent);
        builder.CloseComponent();
        builder.AddMarkupContent(19, " ");

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "ahb-copied");
        builder.AddAttribute(22, "role", "status");
        // The span stays in the markup with a status role, so screen readers announce the text
        // when it appears.
        builder.AddContent(23, isCopied ? (string)Localizer["AppHomeLinkCopied"] : null);
        builder.CloseElement();
    }

    private void BuildLinkContent(RenderTreeBuilder builder)
    {
        builder.AddContent(24, Text);
        builder.AddMarkupContent(25, " ");
        builder.OpenComponent<BitIcon>(26);
        // While copied, the icon is a success-colored check mark without the ahb-icon class.
        builder.AddComponentParameter(27, "IconName", isCopied ? "CheckMark" : "Link");
        builder.AddComponentParameter(28, "Color", isCopied ? BitColor.Success : (BitColor?)null);
        builder.AddComponentParameter(29, "Class", isCopied ? null : "ahb-icon");
        builder.CloseComponent();
    }
}
