/*
 * Renders an ordered list of sources, one entry per CompareSource. Each entry has a visible
 * number, the source's name, a link for every address it has, and a localized line giving the date
 * they were read on. Each entry's id comes from AnchorOf, the same function AppHomeSourceRefs uses
 * to build its in-page links, so the anchor format stays in step on both sides. Names and shown
 * addresses are wrapped in left-to-right bdi elements so they keep their direction inside
 * right-to-left text.
 */
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

/// <summary>
/// The numbered sources of the app-home composite. Each one is a <c>cmp-source</c> that the
/// <c>cmp-ref</c>s point at, and each is drawn with the comparison's own classes.
/// </summary>
public partial class AppHomeSourceList : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> Localizer { get; set; } = null!;

    /// <summary>The id of each source's entry, so that a <c>cmp-ref</c> can link to it by hash.</summary>
    public static string AnchorOf(string sourceId) => "src-" + sourceId.ToLowerInvariant();

    /// <summary>The bare address a <c>cmp-source-url</c> shows.</summary>
    private static string Shown(string url) => url.Replace("https://", string.Empty, StringComparison.Ordinal).TrimEnd('/');

    /// <summary>The sources, numbered in the order given.</summary>
    [Parameter, EditorRequired] public CompareSource[] Sources { get; set; } = [];

    /// <summary>The date the sources were read on, as it is shown.</summary>
    [Parameter, EditorRequired] public string ReadOn { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ol");
        builder.AddAttribute(1, "class", "cmp-sources");
        // Numbers follow array position, not any field of the source: the third element is shown
        // as 3.
        for (var index = 0; index < Sources.Length; index++)
        {
            var source = Sources[index];
            builder.OpenElement(2, "li");
            builder.AddAttribute(3, "id", AnchorOf(source.Id));
            builder.AddAttribute(4, "class", "cmp-source");
            // Keying by Id lets Blazor keep each entry when the array is reordered. Ids must
            // therefore be unique within Sources, since duplicates would also give two entries the
            // same anchor.
            builder.SetKey(source.Id);

            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "cmp-source-number");
            // Hidden from assistive technology, so only the name, links and read-on line are read
            // aloud.
            builder.AddAttribute(7, "aria-hidden", "true");
            builder.AddContent(8, index + 1);
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "cmp-source-words");
            builder.OpenElement(11, "bdi");
            builder.AddAttribute(12, "class", "cmp-source-name");
            builder.AddAttribute(13, "dir", "ltr");
            builder.AddContent(14, source.Name);
            builder.CloseElement();
            foreach (var url in source.Urls)
            {
                builder.OpenComponent<BitLink>(15);
                builder.AddComponentParameter(16, "Href", url);
                builder.AddComponentParameter(17, "Target", "_blank");
                builder.AddComponentParameter(18, "Class", "cmp-source-url");
                builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(link =>
                {
                    link.OpenElement(0, "bdi");
                    link.AddAttribute(1, "dir", "ltr");
                    link.AddContent(2, Shown(url));
                    link.CloseElement();
                }));
                // Keyed by address, so each address should appear only once under a given source.
                builder.SetKey(url);
                builder.CloseComponent();
            }
            builder.OpenComponent<BitText>(20);
            builder.AddComponentParameter(21, "Typography", BitTypography.Caption1);
            builder.AddComponentParameter(22, "Foreground", BitColorKind.Secondary);
            builder.AddComponentParameter(23, "Class", "cmp-source-read");
            builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(text => text.AddContent(0, Localizer["CompareReadOn", ReadOn].Value)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
