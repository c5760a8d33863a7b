using System;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Bit.BlazorUI;
using Bit.Fabric.Shared.Infrastructure.Attributes;
using Bit.Fabric.Shared.Infrastructure.Services;
using Bit.Fabric.Client.Core.Components.Common;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

/// <summary>
/// What building and repairing this site cost, per task and per project, with the sources
/// each figure comes from.
/// </summary>
[Route("/cost")]
[Route("{culture:nonfile?}/cost")]
[AppResponseCache(SharedMaxAge = 86400, MaxAge = 300)]
public partial class CostPage : AppPageBase
{
    /// <summary>
    /// These are read on each render, so the links follow the culture current at that moment.
    /// </summary>
    private static string GetStartedUrl => CultureInfoManager.GetCurrentCultureUrl("/new");
    private static string PricingUrl => CultureInfoManager.GetCurrentCultureUrl("/pricing");
    private static string CompareUrl => CultureInfoManager.GetCurrentCultureUrl("/compare");
    /// <summary>
    /// Absolute, because the alternate link in the head is read off the page by other sites.
    /// </summary>
    private string MarkdownUrl => AppHomeJsonLd.SiteUrlOf(NavigationManager) + "/cost.md";

    /// <summary>
    /// How old each number on this page is. One place, so the prose and the markup cannot
    /// disagree about it.
    /// </summary>
    private string ReadOn => Localizer["CostReadDate"];

    /// <summary>
    /// Keeps the current path before the anchor so an in-page link stays on this page, including
    /// its culture prefix, instead of resolving against the base address; the query string is
    /// dropped.
    /// </summary>
    private string InPage(string anchor) => new Uri(NavigationManager.Uri).AbsolutePath + "#" + anchor;

    /// <summary>
    /// A link shown as plain text, so a reader of the page is shown the address they are
    /// about to follow rather than a friendlier phrase that could stand for anything.
    /// </summary>
    private static string Shown(string url) => url.Replace("https://", string.Empty, StringComparison.Ordinal).TrimEnd('/');

    /// <summary>
    /// A bar's width, from its share of the largest figure in the chart.
    /// </summary>
    private static string Percent(double share) => (share * 100d).ToString("0.#", CultureInfo.InvariantCulture) + "%";

    private string BuildJsonLd()
    {
        var siteUrl = AppHomeJsonLd.SiteUrlOf(NavigationManager);

        // WebPage rather than Article: the 'Article' type asks Google for article-rich-result
        // fields (headline, image, author, datePublished) this reference page lacks, which would
        // only buy 'Missing field' warnings. dateModified and citation stay, because they are
        // what a reader and a model both want from a single-case page.
        var webPage = AppHomeJsonLd.WebPage(CanonicalUrl, siteUrl, Localizer["CostPageTitle"].Value, Localizer["CostPageDescription"], AppHomeJsonLd.SoftwareId(siteUrl));
        // Comes from AppCostCase.ReadOn, not the localized ReadOn text, and is written in
        // invariant culture as yyyy-MM-dd, so the markup keeps one date format whatever the page
        // culture.
        webPage["dateModified"] = AppCostCase.ReadOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Lists the sources in the same order as the numbered sources list on the page, so
        // citation entries line up with the source numbers.
        webPage["citation"] = new System.Text.Json.Nodes.JsonArray([.. AppCostCase.Sources(Localizer).Select(source => new System.Text.Json.Nodes.JsonObject { ["@type"] = "CreativeWork", ["name"] = source.Name, ["url"] = source.Url })]);

        // Wraps the page and its breadcrumb into one document for the single ld+json script.
        return AppHomeJsonLd.Document(webPage, AppHomeJsonLd.Breadcrumb(CanonicalUrl, siteUrl, Localizer["Home"], Localizer["Cost"]));
    }
}
