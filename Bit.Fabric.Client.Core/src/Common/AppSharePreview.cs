/*
 * Renders Open Graph and Twitter card meta tags for a page's share preview. Title and Description
 * arrive as parameters, and the URL, image and alt text are worked out from navigation and
 * localization on each render. BuildRenderTree interleaves fixed markup with AddMeta calls, each
 * of which uses three sequence numbers.
 */
using System.Globalization;
using System.Linq;
using Bit.Fabric.Shared.Infrastructure.Services;
using Bit.Fabric.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Common;

public partial class AppSharePreview : ComponentBase
{
    private const string ImagePath = "images/og/bit-fabric.png?v=1";

    [Parameter, EditorRequired]
    public string Title { get; set; } = default!;

    [Parameter, EditorRequired]
    public string Description { get; set; } = default!;

    [AutoInject] private NavigationManager navigationManager = default!;
    [AutoInject] private IStringLocalizer<AppStrings> localizer = default!;

    private string Url => new Uri(navigationManager.Uri).GetCanonicalUrl();

    /// <summary>
    /// Resolves ImagePath against BaseUri, so an app hosted under "/app/" gets an image path under
    /// "/app/" rather than the site root.
    /// </summary>
    private string Image => new Uri(new Uri(navigationManager.BaseUri), ImagePath).ToString();

    private string ImageAlt => localizer["AppSharePreviewImageAlt"];

    /// <summary>
    /// Open Graph uses underscores in locale names, so "en-US" becomes "en_US".
    /// </summary>
    private static string OpenGraphLocale(CultureInfo culture) =>
        culture.Name.Replace('-', '_');

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<meta property=\"og:type\" content=\"website\">\n<meta property=\"og:site_name\" content=\"bit Fabric\">\n");
        AddMeta(builder, 1, "property", "og:title", Title);
        builder.AddMarkupContent(4, "\n");
        AddMeta(builder, 5, "property", "og:description", Description);
        builder.AddMarkupContent(8, "\n");
        AddMeta(builder, 9, "property", "og:url", Url);
        builder.AddMarkupContent(12, "\n");
        AddMeta(builder, 13, "property", "og:locale", OpenGraphLocale(CultureInfo.CurrentUICulture));

        // Alternate locales are emitted only when globalization is not invariant, and the current
        // UI culture is filtered out so it is not listed twice.
        if (CultureInfoManager.InvariantGlobalization is false)
        {
            var alternateCultures = CultureInfoManager.SupportedCultures
                .Where(sc => sc.Item2.Name != CultureInfo.CurrentUICulture.Name);

            foreach (var supportedCulture in alternateCultures)
            {
                // Every loop pass reuses sequences 16 to 18, because Blazor sequence numbers track
                // the source position rather than the element count.
                AddMeta(builder, 16, "property", "og:locale:alternate", OpenGraphLocale(supportedCulture.Item2));
            }
        }

        AddMeta(builder, 19, "property", "og:image", Image);
        // These dimensions are hard-coded and must match the image file at ImagePath.
        builder.AddMarkupContent(22, "\n<meta property=\"og:image:type\" content=\"image/png\">\n<meta property=\"og:image:width\" content=\"1200\">\n<meta property=\"og:image:height\" content=\"630\">\n");
        AddMeta(builder, 23, "property", "og:image:alt", ImageAlt);
        builder.AddMarkupContent(26, "\n<meta name=\"twitter:card\" content=\"summary_large_image\">\n");
        AddMeta(builder, 27, "name", "twitter:title", Title);
        builder.AddMarkupContent(30, "\n");
        AddMeta(builder, 31, "name", "twitter:description", Description);
        builder.AddMarkupContent(34, "\n");
        AddMeta(builder, 35, "name", "twitter:image", Image);
        builder.AddMarkupContent(38, "\n");
        AddMeta(builder, 39, "name", "twitter:image:alt", ImageAlt);
    }

    /// <summary>
    /// Writes one meta element using sequence, sequence+1 and sequence+2, so calls must be at least
    /// three apart. For example, the call at 1 is followed by markup at 4.
    /// </summary>
    private static void AddMeta(RenderTreeBuilder builder, int sequence, string keyAttribute, string key, string content)
    {
        builder.OpenElement(sequence, "meta");
        builder.AddAttribute(sequence + 1, keyAttribute, key);
        builder.AddAttribute(sequence + 2, "content", content);
        builder.CloseElement();
    }
}
