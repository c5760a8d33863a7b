using Bit.BlazorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

/// <summary>
/// A tile of the app-home composite: an icon, a heading, a line of prose, an optional value shown
/// above the prose, and an optional part placed at the end of the text.
/// </summary>
public sealed record AppHomeTile(string Icon, string Title, string Text, string? Value = null, RenderFragment More = null!);

/// <summary>
/// The unnumbered tiles of the app-home composite, laid out in columns. Each tile has a circular
/// <see cref="BitIcon"/> beside a <see cref="BitText"/> heading, an optional value and its prose.
/// </summary>
public partial class AppHomeTiles : ComponentBase
{
    /// <summary>
    /// The heading element of each tile, so the page keeps its own heading outline.
    /// </summary>
    [Parameter] public string HeadingElement { get; set; } = "h3";

    /// <summary>The columns' floor, passed on as <c>--aht-min</c>.</summary>
    [Parameter] public string MinWidth { get; set; } = "15rem";

    /// <summary>
    /// Tiles are keyed by Title, so two tiles with the same title in one list make rendering throw.
    /// </summary>
    [Parameter] public AppHomeTile[] Tiles { get; set; } = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "aht");
        // MinWidth goes into the style unchanged, so it must be a valid CSS length.
        builder.AddAttribute(2, "style", "--aht-min:" + MinWidth);
        foreach (var tile in Tiles)
        {
            builder.OpenElement(3, "li");
            builder.AddAttribute(4, "class", "aht-tile");
            builder.SetKey(tile.Title);

            builder.OpenComponent<BitIcon>(5);
            builder.AddComponentParameter(6, "IconName", tile.Icon);
            builder.AddComponentParameter(7, "Variant", BitVariant.Fill);
            builder.AddComponentParameter(8, "Circular", true);
            builder.AddComponentParameter(9, "Class", "aht-icon");
            builder.CloseComponent();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "aht-words");
            builder.OpenComponent<BitText>(12);
            builder.AddComponentParameter(13, "Typography", BitTypography.H6);
            builder.AddComponentParameter(14, "Element", HeadingElement);
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(text => text.AddContent(0, tile.Title)));
            builder.CloseComponent();
            // The value element is only emitted when Value is non-null. An empty string still
            // renders an empty bdi.
            if (tile.Value is not null)
            {
                // bdi isolates the value's direction, so figures or mixed-script text don't
                // reorder the words around them.
                builder.OpenElement(16, "bdi");
                builder.AddAttribute(17, "class", "aht-value");
                builder.AddContent(18, tile.Value);
                builder.CloseElement();
            }
            builder.OpenComponent<BitText>(19);
            builder.AddComponentParameter(20, "Typography", BitTypography.Body2);
            builder.AddComponentParameter(21, "Foreground", BitColorKind.Secondary);
            builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(text => text.AddContent(0, tile.Text)));
            builder.CloseComponent();
            // The extra part goes after the prose, still inside the words block.
            builder.AddContent(23, tile.More);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
