using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Bit.Fabric.Client.Core.Components.Pages.Home;
using Bit.Fabric.Shared.Resources;

namespace Microsoft.AspNetCore.Builder;

public static class AppMarkdownEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Serves the Markdown copies the pricing, cost and CLI pages name in their head (/pricing.md,
    /// /cost.md, /cli.md), in the request's culture (see UseAppCulture).
    /// </summary>
    public static IEndpointRouteBuilder MapAppMarkdown(this IEndpointRouteBuilder endpoints)
    {
        // The page addresses inside a file are absolute, like the pages' own alternate links.
        static string Site(HttpRequest request) => $"{request.Scheme}://{request.Host}";

        void Map(string url, Func<IStringLocalizer<AppStrings>, string, string> markdown)
            => endpoints.MapGet(url, (HttpContext context) => Results.Text(
                markdown(context.RequestServices.GetRequiredService<IStringLocalizer<AppStrings>>(), Site(context.Request)),
                "text/markdown; charset=utf-8"));

        Map(AppPricing.MarkdownUrl, (l, site) => AppPricing.Markdown(l, site + "/pricing", site + "/new"));
        Map(AppCostCase.MarkdownUrl, (l, site) => AppCostCase.Markdown(l, site + "/cost", site + "/pricing", site + "/new"));
        Map(AppCliGuide.MarkdownUrl, (l, site) => AppCliGuide.Markdown(l, site + "/cli", site + "/new"));

        return endpoints;
    }
}
