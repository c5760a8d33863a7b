/*
 * Supplies the content behind a trust page: fixed links, localized table rows, icon tiles and a
 * JSON-LD string. Culture-prefixed links come from CultureInfoManager, while the security.txt link
 * and the structured data use the site root taken from NavigationManager. Each tile pairs an icon
 * name with a localized title and text, and Check attaches markup passed in by the caller. Every
 * array property builds a new array on each read.
 */
namespace Bit.Fabric.Client.Core.Components.Pages.Home;

public partial class TrustPage
{
    private const string AttestationLine = "gh attestation verify <bit.dll> --repo drasaren/selvavex";

    private static string GetStartedUrl => CultureInfoManager.GetCurrentCultureUrl("/new");
    private static string TermsUrl => CultureInfoManager.GetCurrentCultureUrl("/terms");
    private static string CliUrl => CultureInfoManager.GetCurrentCultureUrl("/cli");

    /// <summary>
    /// This needs the injected NavigationManager, so unlike the culture links above it is an
    /// instance property.
    /// </summary>
    private string SecurityTxtUrl =>
        AppHomeJsonLd.SiteUrlOf(NavigationManager) + "/.well-known/security.txt";

    /// <summary>
    /// Absolute URLs, so no culture prefix is added to them.
    /// </summary>
    private static (string Name, string Url)[] Installers =>
    [
        ("install.sh", "https://product.example/install.sh"),
        ("install.ps1", "https://product.example/install.ps1"),
    ];

    /// <summary>
    /// Rows of the what-we-see table. Never marks what is never sent.
    /// </summary>
    private (string What, string Detail, bool Never)[] Sees =>
    [
        (Localizer["TrustNeverCode"], Localizer["TrustNever"], true),
        (Localizer["TrustNeverPrompts"], Localizer["TrustNever"], true),
        (Localizer["TrustNeverData"], Localizer["TrustNever"], true),
        (Localizer["TrustNeverKeys"], Localizer["TrustNever"], true),
        (Localizer["TrustNeverLogs"], Localizer["TrustNeverLogsText"], true),
        (Localizer["TrustWizard"], Localizer["TrustWizardText"], true),
        (Localizer["TrustSeesAccount"], Localizer["TrustSeesAccountText"], false),
        (Localizer["TrustSeesHealth"], Localizer["TrustSeesHealthText"], false),
        (Localizer["TrustSeesScans"], Localizer["TrustSeesScansText"], false),
        (Localizer["TrustSeesCli"], Localizer["TrustSeesCliText", "\u2068bit telemetry off\u2069"], false),
    ];

    /// <summary>
    /// Five tiles, in display order; the first string of each is the icon name.
    /// </summary>
    private AppHomeTile[] Where =>
    [
        new("Code", Localizer["AppHomeCompareYourCode"], Localizer["AppHomeOwnCodeText"]),
        new("Server", Localizer["TrustWhereServer"], Localizer["TrustWhereServerText"]),
        new("People", Localizer["AppHomeCompareYourUsers"], Localizer["AppHomeOwnUsersText"]),
        new("Permissions", Localizer["AppHomeOwnKeys"], Localizer["AppHomeOwnKeysText"]),
        new("Robot", Localizer["AppHomeOwnAI"], Localizer["AppHomeOwnAIText"]),
    ];

    /// <summary>
    /// The installers fragment goes on the first tile and verify on the third, and the middle tile
    /// has none; the Unicode isolate marks keep each command reading left to right inside
    /// right-to-left translations.
    /// </summary>
    private AppHomeTile[] Check(RenderFragment installers, RenderFragment verify) =>
    [
        new("ReportDocument", Localizer["TrustCheckScript"], Localizer["NewProjectSafeInstaller"], More: installers),
        new("Code", Localizer["TrustCheckOpen"], Localizer["NewProjectSafeSigned"]),
        new("Certificate", Localizer["TrustCheckSigned"], Localizer["NewProjectSafeVerify", "\u2068bit about\u2069"], More: verify),
    ];

    /// <summary>
    /// Structured data for the page: organization, web page and breadcrumb.
    /// </summary>
    private string BuildJsonLd()
    {
        string siteUrl = AppHomeJsonLd.SiteUrlOf(NavigationManager);
        // Value gives the plain string, while the other localized arguments are passed as
        // LocalizedString.
        string title = Localizer["TrustPageTitle"].Value;

        // The web page points at the organization through OrganizationId(siteUrl), and the
        // breadcrumb runs Home, then Trust, ending at CanonicalUrl.
        return AppHomeJsonLd.Document(
            AppHomeJsonLd.Organization(siteUrl),
            AppHomeJsonLd.WebPage(CanonicalUrl, siteUrl, title, Localizer["TrustPageDescription"],
                AppHomeJsonLd.OrganizationId(siteUrl)),
            AppHomeJsonLd.Breadcrumb(CanonicalUrl, siteUrl, Localizer["Home"], Localizer["Trust"]));
    }
}
