using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Infrastructure.Services;
using Bit.Fabric.Shared.Infrastructure.Attributes;
using Bit.Fabric.Client.Core.Components.Common;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare;

/// <summary>
/// A comparison page: the hub at <c>/compare</c> and one page per rival at <c>/compare/&lt;name&gt;</c>,
/// each also under a culture segment.
///
/// <para>
/// The page renders a <c>&lt;table class="ah-compare cmp-table"&gt;</c>; <c>cmp-table-wide</c> is added when
/// there are more than two columns, and every cell carries its column's name as <c>data-label</c> for the
/// narrow-screen card-stack.
/// </para>
///
/// <para>
/// Every link this page emits goes through <c>CultureInfoManager.GetCurrentCultureUrl</c>, so it stays in the
/// request's language.
/// </para>
/// </summary>
[Route("/compare")]
[Route("{culture:nonfile?}/compare")]
[Route("/compare/lovable")]
[Route("{culture:nonfile?}/compare/lovable")]
[Route("/compare/bolt")]
[Route("{culture:nonfile?}/compare/bolt")]
[Route("/compare/base44")]
[Route("{culture:nonfile?}/compare/base44")]
[Route("/compare/replit")]
[Route("{culture:nonfile?}/compare/replit")]
[Route("/compare/v0")]
[Route("{culture:nonfile?}/compare/v0")]
[Route("/compare/empty-project")]
[Route("{culture:nonfile?}/compare/empty-project")]
[Route("/compare/starter-kits")]
[Route("{culture:nonfile?}/compare/starter-kits")]
[AppResponseCache(SharedMaxAge = 86400, MaxAge = 300)]
public partial class ComparePage : AppPageBase
{
    /// <summary>
    /// Every comparison page, built for the current language.
    /// </summary>
    private CompareSubject[] pages = Array.Empty<CompareSubject>();

    /// <summary>
    /// The UI culture and path the pages were last built for, so they are rebuilt only when either changes.
    /// </summary>
    private string builtFor = "\0";
    /// <summary>
    /// Left null until Build runs; read it only through Subject, which builds first.
    /// </summary>
    private CompareSubject current = null!;

    /// <summary>
    /// These are recomputed on each read, so links follow the current culture rather than the one
    /// in force when the page was first built.
    /// </summary>
    private static string HubUrl => CultureInfoManager.GetCurrentCultureUrl("/compare");
    private static string PricingUrl => CultureInfoManager.GetCurrentCultureUrl("/pricing");
    private static string CostUrl => CultureInfoManager.GetCurrentCultureUrl("/cost");
    private static string GetStartedUrl => CultureInfoManager.GetCurrentCultureUrl("/new");

    /// <summary>
    /// The page this request is for — or the hub's, when the URL's path is not one of them.
    /// Cheap: <see cref="Build" /> only rebuilds when the language or the path has changed.
    /// </summary>
    private CompareSubject Subject
    {
        // Build runs on every read, but it returns at once while the culture and path key is
        // unchanged.
        get { Build();return current; }
    }

    /// <summary>
    /// Every comparison page — the hub's one-by-one tiles.
    /// </summary>
    private CompareSubject[] Subjects
    {
        get { Build();return pages; }
    }

    /// <summary>
    /// Whether a page is the hub. The hub lists every comparison; every other page links back to it.
    /// </summary>
    private static bool IsHub(CompareSubject subject) => subject.Url == "/compare";

    /// <summary>
    /// The in-page anchor of a source.
    /// </summary>
    public static string AnchorOf(string sourceId) => AppHomeSourceList.AnchorOf(sourceId);

    /// <summary>
    /// An #fragment on the current page.
    /// </summary>
    private string InPage(string anchor) => new Uri(NavigationManager.Uri).AbsolutePath + "#" + anchor;

    /// <summary>
    /// Splits a title around the <c>bit Fabric</c> wordmark, so the wordmark can be set in its own style.
    /// The second part is <c>null</c> when the title does not contain it.
    /// </summary>
    private static (string, string?) AroundBrand(string title)
    {
        // Ordinal, so the wordmark is matched the same way whatever the current culture is.
        var at = title.IndexOf("bit Fabric", StringComparison.Ordinal);

        // For "Lovable vs bit Fabric" this gives ("Lovable vs ", ""). The second part is empty,
        // not null, when the wordmark ends the title, so the brand span still renders.
        return at < 0 ? (title, null) : (title[..at], title[(at + "bit Fabric".Length)..]);
    }

    /// <summary>
    /// Resolves <see cref="pages" /> and the current page for this request, building them only when the language or the path has changed.
    /// </summary>
    private void Build()
    {
        // AbsolutePath has no query or fragment, so following "#sources" does not trigger a
        // rebuild.
        var path = PathOf(new Uri(NavigationManager.Uri));
        // PathOf always starts with "/", so a key can never equal the initial "\0". The first call
        // therefore always builds.
        var key = CultureInfo.CurrentUICulture.Name + path;

        // The localized texts depend on CurrentUICulture, so a change of language alone must also
        // rebuild, not just a change of path.
        if (key == builtFor) return;

        pages = HubComparison.Subjects(Localizer);
        // A path that matches no page, including the bare "/compare" if the hub is not among
        // pages, falls back to a freshly built hub.
        current = pages.FirstOrDefault(page => page.Url == path) ?? HubComparison.Build(Localizer);

        builtFor = key;
    }

    /// <summary>
    /// The URL's path, less its culture segment.
    /// </summary>
    private static string PathOf(Uri uri)
    {
        // RemoveEmptyEntries drops the leading and trailing slashes, so "/fr/compare/bolt/" gives
        // ["fr", "compare", "bolt"].
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The first segment is stripped only when it names a known culture. "/fr/compare/bolt"
        // becomes "/compare/bolt", while "/compare/bolt" is kept whole. A lone culture segment
        // leaves an empty array.
        var path = segments.Length > 0 && CultureInfoManager.GetCultureInfo(segments[0]) is not null
            ? segments[1..]
            : segments;

        // An empty segment list yields "/", which matches no page and so falls back to the hub.
        return "/" + string.Join('/', path);
    }

    /// <summary>
    /// The page's JSON-LD: a <c>WebPage</c> about the product (and the rival's <c>SoftwareApplication</c> when it
    /// has a product URL), the date it was checked, the sources it cites, and its breadcrumb.
    /// </summary>
    private string BuildJsonLd(CompareSubject subject)
    {
        var url = AppHomeJsonLd.SiteUrlOf(NavigationManager);
        var softwareId = AppHomeJsonLd.SoftwareId(url);
        var page = AppHomeJsonLd.WebPage(CanonicalUrl, url, subject.PageTitle, subject.Description, softwareId);

        if (subject.ProductUrl is { } product)
        {
            page["about"] = new System.Text.Json.Nodes.JsonArray(
                AppHomeJsonLd.Ref(softwareId),
                new System.Text.Json.Nodes.JsonObject
                {
                    ["@type"] = "SoftwareApplication",
                    ["name"] = subject.Name,
                    ["url"] = product
                });
        }

        // When the comparison was last checked. Invariant, so every language emits the same date.
        page["dateModified"] = CompareShared.CheckedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Each source is looked up in CompareSources.All, and only its first URL is cited. The
        // citations keep the page's SourceIds order.
        page["citation"] = new System.Text.Json.Nodes.JsonArray(
            subject.SourceIds.Select(id => CompareSources.All[id]).Select(source => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
            {
                ["@type"] = "CreativeWork",
                ["name"] = source.Name,
                ["url"] = source.Urls[0]
            }).ToArray());

        // Value is taken so the breadcrumb gets the localized text as a plain string.
        var home = Localizer["Home"].Value;

        // The hub hangs off Home; every other page hangs off the hub.
        var breadcrumb = IsHub(subject)
            ? AppHomeJsonLd.Breadcrumb(CanonicalUrl, url, home, subject.Name)
            : AppHomeJsonLd.Breadcrumb(CanonicalUrl, url, home, subject.Name, Localizer["Compare"], "/compare");

        return AppHomeJsonLd.Document(page, breadcrumb);
    }
}
