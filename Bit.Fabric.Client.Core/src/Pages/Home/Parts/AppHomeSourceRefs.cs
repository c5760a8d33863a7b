using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

/// <summary>
/// The small superscript markers of the app-home composite, such as <c>[7]</c>. Each marker links
/// to one of the section's numbered <see cref="AppHomeSourceList"/> entries through its
/// <c>#src-{id}</c> anchor.
/// </summary>
public partial class AppHomeSourceRefs : ComponentBase
{
    [Inject] private NavigationManager navigationManager { get; set; } = null!;
    [Inject] private IStringLocalizer<AppStrings> Localizer { get; set; } = null!;

    /// <summary>The anchor as a link within the current page.</summary>
    private string InPage(string anchor) => new Uri(navigationManager.Uri).AbsolutePath + "#" + anchor;

    /// <summary>
    /// The ids of the page's numbered sources, in order. A marker's number is its id's position here,
    /// counted from one.
    /// </summary>
    [Parameter, EditorRequired] public string[] PageIds { get; set; } = [];

    /// <summary>
    /// The ids cited. Each is shown once, as its number, in ascending order. Ids missing from
    /// <see cref="PageIds"/> are skipped, and an empty list marks nothing.
    /// </summary>
    [Parameter, EditorRequired] public string[] Ids { get; set; } = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no cited ids nothing is rendered at all, not even the wrapper span.
        if (Ids.Length == 0) return;

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "ahr-refs");
        // Ids are mapped to 1-based positions, and ids not found come out as 0 and are dropped.
        // Repeats collapse to one. For example, PageIds [a,b,c] and Ids [c,x,a,c] give markers 1
        // and 3. If PageIds holds an id twice, only its first position is used.
        var numbers = Ids.Select(id => Array.IndexOf(PageIds, id) + 1).Where(number => number > 0).Distinct().Order();
        foreach (var number in numbers)
        {
            builder.OpenComponent<BitLink>(2);
            // number-1 maps back to the id's index, so the link hits the anchor AppHomeSourceList
            // gave that entry.
            builder.AddComponentParameter(3, "Href", InPage(AppHomeSourceList.AnchorOf(PageIds[number - 1])));
            builder.AddComponentParameter(4, "Class", "cmp-ref");
            builder.AddComponentParameter(5, "AriaLabel", Localizer["CompareSourceNumber", number].Value);
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(link =>
            {
                link.OpenElement(0, "sup");
                link.AddContent(1, number);
                link.CloseElement();
            }));
            // Distinct numbers make the keys unique.
            builder.SetKey(number);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
