/*
 * Renders two cards by hand through a RenderTreeBuilder. The first lists the localized items that
 * keep running, each with a green check mark. The second lists the one thing that stops, with a
 * warning cancel mark, and puts a secondary health note under it. BuildRenderTree emits the outer
 * structure and calls AddHeading and AddItem for the repeated pieces. Each call is wrapped in a
 * region so the helpers' own sequence numbers, which restart at zero, cannot collide with the
 * caller's.
 */
using Bit.BlazorUI;
using Bit.Fabric.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

/// <summary>
/// The IfWeStop block of the app-home composite. One card lists the four things that keep
/// running. The other card names what stops and adds a line on the app's health beneath it.
/// </summary>
public partial class AppHomeIfWeStop : ComponentBase
{
    /// <summary>
    /// Every visible string comes from this localizer. KeepsRunning builds a new array on each
    /// read, so each render looks its keys up again.
    /// </summary>
    [Inject] private IStringLocalizer<AppStrings> Localizer { get; set; } = null!;

    /// <summary>
    /// The four things that keep running, in the order they are listed.
    /// </summary>
    private string[] KeepsRunning =>
    [
        Localizer["AppHomeKeepsRunningApp"],
        Localizer["AppHomeKeepsRunningCode"],
        Localizer["AppHomeKeepsRunningPipeline"],
        Localizer["AppHomeKeepsRunningAI"],
    ];

    /// <summary>
    /// The element used for both cards' headings, so the page keeps its own document outline.
    /// </summary>
    [Parameter] public string HeadingElement { get; set; } = "h3";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ahs");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ahs-card");
        // The region gives AddHeading its own sequence-number space. Without it, the helper's 0 to
        // 3 would repeat numbers already used in this method and confuse the diffing of the render
        // tree.
        builder.OpenRegion(4);
        AddHeading(builder, Localizer["AppHomeKeepsRunning"].Value);
        builder.CloseRegion();
        builder.OpenElement(5, "ul");
        builder.AddAttribute(6, "class", "ahs-list");
        foreach (var item in KeepsRunning)
        {
            // One region per item, all sharing number 7, so each list entry produced by AddItem is
            // diffed as its own unit, in list order.
            builder.OpenRegion(7);
            AddItem(builder, "CheckMark", BitColor.Success, item);
            builder.CloseRegion();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "ahs-card");
        builder.OpenRegion(10);
        AddHeading(builder, Localizer["AppHomeStops"].Value);
        builder.CloseRegion();
        builder.OpenElement(11, "ul");
        builder.AddAttribute(12, "class", "ahs-list");
        builder.OpenRegion(13);
        AddItem(builder, "Cancel", BitColor.SevereWarning, Localizer["AppHomeStopsWhat"].Value);
        builder.CloseRegion();
        builder.CloseElement();
        // The health line sits inside the second card but after its list, so it is not a list
        // item.
        builder.OpenComponent<BitText>(14);
        builder.AddComponentParameter(15, "Typography", BitTypography.Body2);
        builder.AddComponentParameter(16, "Foreground", BitColorKind.Secondary);
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(text => text.AddContent(0, Localizer["AppHomeStopsHealth"].Value)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void AddHeading(RenderTreeBuilder builder, string heading)
    {
        builder.OpenComponent<BitText>(0);
        builder.AddComponentParameter(1, "Typography", BitTypography.H6);
        builder.AddComponentParameter(2, "Element", HeadingElement);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, heading)));
        builder.CloseComponent();
    }

    private static void AddItem(RenderTreeBuilder builder, string iconName, BitColor color, string text)
    {
        builder.OpenElement(0, "li");
        builder.OpenComponent<BitIcon>(1);
        builder.AddComponentParameter(2, "IconName", iconName);
        builder.AddComponentParameter(3, "Color", color);
        builder.AddComponentParameter(4, "Class", "ahs-mark");
        builder.CloseComponent();
        builder.AddContent(5, text);
        builder.CloseElement();
    }
}
