/*
 * Renders an about page: a small woven graphic laid out from compile-time constants, two sets of
 * localized tiles, culture-aware links and JSON-LD structured data. The weave geometry is computed
 * once into static arrays through At, which turns a thread index into a pixel offset. Tiles and
 * links are rebuilt on every read, so they follow the current culture. BuildJsonLd assembles the
 * structured data from AppHomeJsonLd helpers and types the page node as an about page.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Bit.Fabric.Shared.Infrastructure.Services;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

public partial class AboutSelvaVex : AppComponentBase
{
    public const string AppName = "bit Fabric";

    /// <summary>
    /// The loom in miniature: four hairlines for the weft and 24 warp bars crossing them.
    /// </summary>
    private const int ThreadWidth = 10;
    private const int ThreadGap = 8;
    private const int WarpCount = 24;
    private const int WeftCount = 6;

    /// <summary>The weft drawn as the viewer's own work.</summary>
    private const int YourRow = 3;
    private const int YourRowWarps = 15;

    /// <summary>
    /// Width of the whole warp: 24 steps of 18 minus the gap after the last bar, 24*18-8 = 424.
    /// </summary>
    private const int WeaveWidth = WarpCount * (ThreadWidth + ThreadGap) - ThreadGap;
    /// <summary>
    /// Height covers six weft positions: five steps of 18 plus one thread, 5*18+10 = 100.
    /// </summary>
    private const int WeaveHeight = (WeftCount - 1) * (ThreadWidth + ThreadGap) + ThreadWidth;

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Each URL is resolved on every access, so after a culture switch it yields that culture's
    /// path.
    /// </summary>
    private static string GetStartedUrl => CultureInfoManager.GetCurrentCultureUrl("/new");
    private static string TrustUrl => CultureInfoManager.GetCurrentCultureUrl("/trust");
    private static string PricingUrl => CultureInfoManager.GetCurrentCultureUrl("/pricing");
    private static string TermsUrl => CultureInfoManager.GetCurrentCultureUrl("/terms");
    private static string LicensesUrl => CultureInfoManager.GetCurrentCultureUrl("/about/licenses");

    /// <summary>
    /// A fresh array is built on each read, so titles and texts come from Localizer in the culture
    /// current at render time.
    /// </summary>
    private AppHomeTile[] Story => new[]
    {
        new AppHomeTile("ShowGrid", Localizer["AboutWarpTitle"], Localizer["AboutWarpText"]),
        new AppHomeTile("Lightbulb", Localizer["AboutWeftTitle"], Localizer["AboutWeftText"]),
        new AppHomeTile("VerifiedBrand", Localizer["AboutFabricTitle"], Localizer["AboutFabricText"])
    };

    private AppHomeTile[] Principles => new[]
    {
        new AppHomeTile("Home", Localizer["AboutPrincipleYoursTitle"], Localizer["AboutPrincipleYoursText"]),
        new AppHomeTile("Preview", Localizer["AboutPrincipleProductFirstTitle"], Localizer["AboutPrincipleProductFirstText"]),
        new AppHomeTile("TimelineProgress", Localizer["AboutPrincipleQuietTitle"], Localizer["AboutPrincipleQuietText"]),
        new AppHomeTile("Info", Localizer["AboutPrincipleExplainTitle"], Localizer["AboutPrincipleExplainText"]),
        new AppHomeTile("Chat", Localizer["AboutPrincipleWordsTitle"], Localizer["AboutPrincipleWordsText"]),
        new AppHomeTile("FieldReadOnly", Localizer["AboutPrincipleReadOnlyTitle"], Localizer["AboutPrincipleReadOnlyText"]),
        new AppHomeTile("Savings", Localizer["AboutPrincipleCostTitle"], Localizer["AboutPrincipleCostText"]),
        new AppHomeTile("Shield", Localizer["AboutPrincipleSafeTitle"], Localizer["AboutPrincipleSafeText"]),
        new AppHomeTile("Switch", Localizer["AboutPrincipleReplaceableTitle"], Localizer["AboutPrincipleReplaceableText"])
    };

    /// <summary>
    /// Left edge of each warp bar, from At(0) = 0 to At(23) = 414.
    /// </summary>
    private static readonly int[] WarpXs = Enumerable.Range(0, WarpCount)
        .Select(At)
        .ToArray();

    /// <summary>
    /// Hairline rows sit at 0, 18, 36 and 54, and all but row 3 span the full 424. Row 3 is cut to
    /// At(15) - 8/2 = 270 - 4 = 266, ending halfway into the gap before warp 15.
    /// </summary>
    private static readonly (int Y, int Width, bool Yours)[] WeftRows = Enumerable.Range(0, 4)
        .Select(row => (
            Y: At(row),
            // The viewer's own hairline stops short of the right edge, left for the reader to finish.
            Width: row == YourRow ? At(YourRowWarps) - ThreadGap / 2 : WeaveWidth,
            Yours: row == YourRow))
        .ToArray();

    // Where a warp bar crosses a hairline it floats above it, so the weave shows that one
    // thread passes over the other - what weaving means.
    private static readonly (int X, int Y)[] WarpOverWeft = Enumerable.Range(0, 4)
        .SelectMany(row => Enumerable.Range(0, row == YourRow ? YourRowWarps : WarpCount),
            (row, warp) => (row, warp))
        .Where(a => (a.warp + a.row) % 2 == 0)
        .Select(a => (X: At(a.warp), Y: At(a.row)))
        .ToArray();

    /// <summary>The position of one thread measured in whole raw units: 0, 18, 36...</summary>
    private static int At(int index) => index * (ThreadWidth + ThreadGap);

    private string BuildJsonLd()
    {
        var siteUrl = AppHomeJsonLd.SiteUrlOf(NavigationManager);
        // The canonical form of the current URI identifies the page in both the page node and the
        // breadcrumb.
        var canonicalUrl = new Uri(NavigationManager.Uri).GetCanonicalUrl();

        var aboutPage = AppHomeJsonLd.WebPage(canonicalUrl, siteUrl, Localizer["AboutSelvaVexPageTitle"],
            Localizer["AboutSelvaVexPageDescription"], AppHomeJsonLd.OrganizationId(siteUrl));
        // Setting "@type" after WebPage builds the node types it as an AboutPage and keeps the
        // node's other fields.
        aboutPage["@type"] = "AboutPage";

        // All three nodes go into one document. The page points at the organization through the
        // OrganizationId(siteUrl) passed above, and the breadcrumb runs from Home to About.
        return AppHomeJsonLd.Document(
            AppHomeJsonLd.Organization(siteUrl),
            aboutPage,
            AppHomeJsonLd.Breadcrumb(canonicalUrl, siteUrl, Localizer["Home"], Localizer["About"]));
    }
}
