/*
 * Builds schema.org JSON-LD for a page. The id helpers append fixed fragments to the site origin,
 * and the builders return JsonObject nodes that point at one another through bare @id objects from
 * Ref. Document then wraps the chosen nodes in one @graph and serializes it. Callers first get the
 * origin from SiteUrlOf and pass that same string to every builder, so that a reference and the
 * node it points at share one @id.
 */
using System.Text.Json.Nodes;
using Bit.Fabric.Shared.Infrastructure.Services;
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

/// <summary>Building blocks for schema.org JSON-LD — one <c>@graph</c> per page, linked by @id references.</summary>
public static class AppHomeJsonLd
{
    /// <summary>The site's origin, taken from the navigation manager's base URI.</summary>
    public static string SiteUrlOf(NavigationManager navigationManager)
        => new Uri(navigationManager.BaseUri).GetLeftPart(UriPartial.Authority);

    /// <summary>The @id of the Organization entity.</summary>
    public static string OrganizationId(string siteUrl)
        => siteUrl + "/#organization";

    public static string WebSiteId(string siteUrl)
        => siteUrl + "/#website";

    /// <summary>
    /// The same pattern with the software fragment.
    /// </summary>
    public static string SoftwareId(string siteUrl)
        => siteUrl + "/#software";

    /// <summary>A bare @id pointer to an entity held elsewhere in the graph.</summary>
    public static JsonObject Ref(string id) => new() { ["@id"] = id };

    /// <summary>The company behind the product.</summary>
    public static JsonObject Organization(string siteUrl)
        => new()
        {
            ["@type"] = "Organization",
            ["@id"] = OrganizationId(siteUrl),
            ["name"] = "bit Fabric",
            ["legalName"] = "Example Software B.V.",
            ["url"] = siteUrl,
            ["logo"] = siteUrl + "/images/icons/bit-icon-512.png",
            ["email"] = "info@company.example",
            ["address"] = new JsonObject
            {
                ["@type"] = "PostalAddress",
                ["streetAddress"] = "Examplestreet 1",
                ["postalCode"] = "0000 AA",
                ["addressLocality"] = "Example City",
                ["addressCountry"] = "NL"
            },
            ["vatID"] = "NL000000000B00",
            ["identifier"] = new JsonObject
            {
                ["@type"] = "PropertyValue",
                ["propertyID"] = "KVK",
                ["value"] = "00000000"
            },
            ["sameAs"] = new JsonArray("https://profiles.example/company")
        };

    /// <summary>
    /// Builds the WebPage node, linked to the website, to the entity named by aboutId and to the
    /// page's breadcrumb list.
    /// </summary>
    public static JsonObject WebPage(string canonicalUrl, string siteUrl, string name, string description, string aboutId)
    {
        // The breadcrumb reference only resolves if Breadcrumb is called with the same
        // canonicalUrl, because both build the id as canonicalUrl plus #breadcrumb.
        JsonObject webPage = new()
        {
            ["@type"] = "WebPage",
            ["@id"] = canonicalUrl + "#webpage",
            ["url"] = canonicalUrl,
            ["name"] = name,
            ["description"] = description,
            ["isPartOf"] = Ref(WebSiteId(siteUrl)),
            ["about"] = Ref(aboutId),
            ["breadcrumb"] = Ref(canonicalUrl + "#breadcrumb")
        };
        // The invariant culture's Name is empty, so inLanguage is left out in that case rather
        // than written as an empty string.
        if (!string.IsNullOrWhiteSpace(System.Globalization.CultureInfo.CurrentUICulture.Name))
        {
            webPage["inLanguage"] = System.Globalization.CultureInfo.CurrentUICulture.Name;
        }
        return webPage;
    }

    /// <summary>Home → optional parent → page; a child page names its shelf between the two.</summary>
    public static JsonObject Breadcrumb(string canonicalUrl, string siteUrl, string homeName, string name, string? parentName = null, string? parentPage = null)
    {
        // The page path is turned into the current culture's URL and resolved against the origin,
        // so each crumb holds an absolute URL.
        string UrlOf(string page)
            => new Uri(new Uri(siteUrl), CultureInfoManager.GetCurrentCultureUrl(page)).ToString();

        List<(string Name, string Url)> crumbs = [(homeName, UrlOf("/"))];
        // A parent crumb needs both a name and a page; if either is null, the list has only two
        // items.
        if (parentName is not null && parentPage is not null)
            crumbs.Add((parentName, UrlOf(parentPage)));
        // The last crumb uses canonicalUrl exactly as given, without localizing it.
        crumbs.Add((name, canonicalUrl));

        return new()
        {
            ["@type"] = "BreadcrumbList",
            ["@id"] = canonicalUrl + "#breadcrumb",
            ["itemListElement"] = new JsonArray([.. crumbs.Select((crumb, i) => (JsonNode)new JsonObject
            {
                // Positions count from 1: home is 1, then the parent is 2 and the page is 3, or
                // the page is 2 when there is no parent.
                ["@type"] = "ListItem",
                ["position"] = i + 1,
                ["name"] = crumb.Name,
                ["item"] = crumb.Url
            })])
        };
    }

    /// <summary>The whole <c>@graph</c> document, serialized for the script element.</summary>
    public static string Document(params JsonNode[] graph)
        => new JsonObject
        {
            ["@context"] = "https://schema.org",
            ["@graph"] = new JsonArray(graph)
        }.ToJsonString();
}
