using System.Globalization;
using Microsoft.AspNetCore.Http;
using Bit.Fabric.Client.Core.Infrastructure.Services;

namespace Microsoft.AspNetCore.Builder;

public static class AppCultureApplicationBuilderExtensions
{
    /// <summary>
    /// Runs each request in the culture its address names (see <see cref="CultureService"/>): a page
    /// request by its culture segment, the requests of a running page (its circuit, under /_blazor)
    /// by the culture cookie the page was given.
    /// </summary>
    public static IApplicationBuilder UseAppCulture(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            var isPageRequest = context.Request.Path.StartsWithSegments("/_blazor") is false
                && HttpMethods.IsGet(context.Request.Method)
                && context.Request.Headers.Accept.ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase);

            var culture = CultureService.FindCulture(context.Request.Path.Value ?? "/", context.Request.Cookies[CultureService.CookieName], isPageRequest);

            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;

            if (isPageRequest)
            {
                // The page's circuit opens with its own requests; the cookie tells them the culture.
                context.Response.Cookies.Append(CultureService.CookieName, $"c={culture.Name}|uic={culture.Name}",
                    new CookieOptions { Path = "/", MaxAge = TimeSpan.FromDays(365), SameSite = SameSiteMode.Lax, IsEssential = true });
            }

            await next();
        });
    }
}
