using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Bit.Butil;
using Bit.Fabric.Shared;
using Bit.BlazorUI;
using Bit.Fabric.Shared.Infrastructure.Attributes;
using Bit.Fabric.Shared.Infrastructure.Services;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
using Bit.Fabric.Client.Core.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

[Route("/")]
[Route("{culture:nonfile?}/")]
[AppResponseCache(SharedMaxAge = 86_400, MaxAge = 300)]
public partial class HomePage : AppHomePageBase
{
    /// <summary>
    /// The opt-in onboarding assembly. It is loaded on demand, together with the films assembly,
    /// and only for a visitor seeing the tour.
    /// </summary>
    private const string BonboardingAssembly = "Bit.Bonboarding.wasm";

    private const string OnboardingTypeName = "Bit.Fabric.Client.Films.Components.AppHomeOnboarding, Bit.Fabric.Client.Films";

    [AutoInject] private HomeOnboardingService homeOnboarding = default!;

    [AutoInject] private LocalStorage localStorage = default!;

    /// <summary>
    /// The hero, which the tour can scroll into view through <see cref="BringHeroIntoView"/>.
    /// </summary>
    private ElementReference hero;

    /// <summary>
    /// This runs after the first render, because the hero reference and local storage need the page
    /// to be rendered and interactive.
    /// </summary>
    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();

        await StartOnboarding();
    }

    /// <summary>
    /// Leaves the tour running: the service runs the tour, not this page. This page only stops
    /// watching it.
    /// </summary>
    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Unsubscribing here stops the service from calling back into a disposed page while the
        // tour keeps running.
        StopWatchingOnboarding();

        await base.DisposeAsync(disposing);
    }

    private string BuildSiteJsonLd()
    {
        var siteUrl = AppHomeJsonLd.SiteUrlOf(NavigationManager);
        // The invariant culture has an empty name, and in that case inLanguage is left out rather
        // than written empty.
        var inLanguage = string.IsNullOrWhiteSpace(System.Globalization.CultureInfo.CurrentUICulture.Name)
            ? null
            : System.Globalization.CultureInfo.CurrentUICulture.Name;
        var description = Localizer[nameof(AppResources.DescriptionMetaTagValue)].Value;

        // The @id values link the nodes: WebSite and SoftwareApplication point at the
        // organization, and WebPage points at both.
        var graph = new JsonArray(AppHomeJsonLd.Organization(siteUrl), new JsonObject
        {
            ["@type"] = "WebSite",
            ["@id"] = $"{siteUrl}/#website",
            ["name"] = "bit Fabric",
            ["url"] = CanonicalUrl,
            ["description"] = description,
            ["publisher"] = new JsonObject { ["@id"] = $"{siteUrl}/#organization" }
        }, new JsonObject
        {
            ["@type"] = "SoftwareApplication",
            ["@id"] = $"{siteUrl}/#software",
            ["name"] = "bit Fabric",
            ["url"] = CanonicalUrl,
            ["description"] = description,
            ["applicationCategory"] = "DeveloperApplication",
            ["operatingSystem"] = "Windows, macOS, Linux",
            ["featureList"] = new JsonArray(DayOne.Select(feature => (JsonNode?)JsonValue.Create(feature.Title)).ToArray()),
            ["publisher"] = new JsonObject { ["@id"] = $"{siteUrl}/#organization" }
        }, new JsonObject
        {
            ["@type"] = "WebPage",
            ["@id"] = $"{CanonicalUrl}#webpage",
            ["url"] = CanonicalUrl,
            ["name"] = Localizer[nameof(AppResources.HomePageTitle)].Value,
            ["description"] = description,
            ["isPartOf"] = new JsonObject { ["@id"] = $"{siteUrl}/#website" },
            ["about"] = new JsonObject { ["@id"] = $"{siteUrl}/#software" }
        });

        // Indices 1 and 3 are the WebSite and WebPage nodes, so reordering the graph array must
        // update them. The organization and software nodes never get a language.
        if (inLanguage is not null)
        {
            ((JsonObject)graph[1]!)["inLanguage"] = inLanguage;
            ((JsonObject)graph[3]!)["inLanguage"] = inLanguage;
        }

        var document = new JsonObject { ["@context"] = "https://schema.org", ["@graph"] = graph };
        // The result is written raw into a script tag through a MarkupString.
        return document.ToJsonString();
    }

    /// <summary>
    /// These lists are rebuilt on every access, so they follow the current UI culture.
    /// </summary>
    private (string Icon, string Text)[] Pills =>
    [
        ("Lock", Localizer[nameof(AppResources.AppHomePrivacyFirst)]),
        ("Savings", Localizer[nameof(AppResources.AppHomeCostOptimized)]),
        ("ThisPC", Localizer[nameof(AppResources.AppHomeYouOwnItAll)])
    ];

    private AppHomeTile[] Owns =>
    [
        new("Code", Localizer[nameof(AppResources.AppHomeCompareYourCode)], Localizer[nameof(AppResources.AppHomeOwnCodeText)]),
        new("People", Localizer[nameof(AppResources.AppHomeCompareYourUsers)], Localizer[nameof(AppResources.AppHomeOwnUsersText)]),
        new("Permissions", Localizer[nameof(AppResources.AppHomeOwnKeys)], Localizer[nameof(AppResources.AppHomeOwnKeysText)]),
        new("Robot", Localizer[nameof(AppResources.AppHomeOwnAI)], Localizer[nameof(AppResources.AppHomeOwnAIText)])
    ];

    /// <summary>
    /// OnboardingFilm looks for exactly one "website" id, so ids must stay unique and "website"
    /// must stay. The order here is also the order of the structured-data featureList.
    /// </summary>
    private AppHomeFeature[] DayOne =>
    [
        new("website", "Globe", Localizer[nameof(AppResources.AppHomeAFastWebsiteSearchEnginesLove)], Localizer[nameof(AppResources.AppHomePagesThatOpenFastAndAreReadyFor)]),
        new("two-step", "Fingerprint", Localizer[nameof(AppResources.AppHomeDayOneIdentity)], Localizer[nameof(AppResources.AppHomeDayOneIdentityText)]),
        new("tenants", "Org", Localizer[nameof(AppResources.AppHomeManyCompaniesOneApp)], Localizer[nameof(AppResources.AppHomeDayOneTenantsText)]),
        new("admin-panel", "BarChartVerticalFill", Localizer[nameof(AppResources.NewProjectSummaryLiveDashboard)], Localizer[nameof(AppResources.AppHomeTheBackOfficeForYouAndYourTeamInThe)]),
        new("focused", "Chat", Localizer[nameof(AppResources.AppHomeDayOneAssistant)], Localizer[nameof(AppResources.AppHomeDayOneAssistantText)]),
        new("rtl", "LocaleLanguage", Localizer[nameof(AppResources.AppHomeDayOneLanguages)], Localizer[nameof(AppResources.AppHomeDayOneLanguagesText)]),
        new("offline", "CloudDownload", Localizer[nameof(AppResources.AppHomeWorksOffline)], Localizer[nameof(AppResources.AppHomeItKeepsWorkingWithoutAConnectionAnd)]),
        new("gdpr", "ShieldSolid", Localizer[nameof(AppResources.AppHomeGDPRFriendly)], Localizer[nameof(AppResources.AppHomeUsersChooseWhatTheyAllowDownload)])
    ];

    private (string Question, string Answer)[] HowSteps =>
    [
        (Localizer[nameof(AppResources.AppHomeHowAnswer)], Localizer[nameof(AppResources.AppHomeHowAnswerText)]),
        (Localizer[nameof(AppResources.AppHomeHowPaste)], Localizer[nameof(AppResources.AppHomeHowPasteText)]),
        (Localizer[nameof(AppResources.AppHomeHowBuild)], Localizer[nameof(AppResources.AppHomeHowBuildText)]),
        (Localizer[nameof(AppResources.AppHomeHowDeploy)], Localizer[nameof(AppResources.AppHomeHowDeployText)])
    ];

    private (string Question, string Answer)[] Questions =>
    [
        (Localizer[nameof(AppResources.AppHomeQuestionAISeesCode)], Localizer[nameof(AppResources.AppHomeAnswerAISeesCode)]),
        (Localizer[nameof(AppResources.AppHomeQuestionDeveloper)], Localizer[nameof(AppResources.AppHomeAnswerDeveloper)]),
        (Localizer[nameof(AppResources.AppHomeQuestionBuiltOn)], Localizer[nameof(AppResources.AppHomeAnswerBuiltOn), "1.4K", "120+", "10M+"]),
        (Localizer[nameof(AppResources.AppHomeQuestionMac)], Localizer[nameof(AppResources.AppHomeAnswerMac)])
    ];

    /// <summary>The welcome film the tour shows on this page.</summary>
    private AppHomeFeature OnboardingFilm => DayOne.Single(f => f.Id == "website");

    /// <summary>
    /// Brings the hero into view. The service hands this on to the tour, which cannot reach the hero itself.
    /// </summary>
    private Task BringHeroIntoView() => hero.ScrollIntoView(new() { Block = ScrollLogicalPosition.Nearest }).AsTask();

    /// <summary>
    /// Watches the tour and hands the service the hero. When no tour is showing yet, it opens the tour
    /// unless the stored record says the visitor already completed or dismissed it, loading the tour's
    /// assemblies on demand where they are not compiled in. It then brings the welcome film onto the
    /// page when the tour asks for one.
    /// </summary>
    private async Task StartOnboarding()
    {
        // The subscription comes first so film-step changes raised while the rest of this method
        // awaits are not missed.
        homeOnboarding.FilmStepChanged += OnFilmStepChanged;

        // Before the film can be shown: the hero is a place only this page can reach.
        homeOnboarding.ShowHero = BringHeroIntoView;

        // A non-null host type means a tour is already showing, for example after the visitor
        // navigates back home. In that case the stored record is not read again and no second tour
        // is opened.
        if (homeOnboarding.HostType is null)
        {
            var record = await localStorage.GetItem("bit-bonboarding:home-onboarding");

            // The early return skips setting the film type and the film check below. The event
            // subscription and the hero action stay in place until the page is disposed.
            if (IsOnboardingClosed(record))
            {
                return;
            }

            // Under AOT the assemblies are compiled in, so lazy loading is only needed otherwise.
            // Both assemblies must be loaded before the type lookup below can resolve the
            // onboarding type.
            if (AppPlatform.IsAot is false)
            {
                await lazyAssemblyLoader.LoadAssembliesAsync([FilmsAssembly, BonboardingAssembly]);
            }

            // With throwOnError set, an unresolved type throws here rather than returning null.
            // That is why the null-forgiving operator holds.
            var onboarding = Type.GetType(OnboardingTypeName, throwOnError: true)!;

            // With culture "fr" the tour gets "/fr/" and "/fr/new". With no culture it gets "/"
            // and "/new".
            var cultureSegment = string.IsNullOrWhiteSpace(Culture) ? null : $"/{Culture}";

            homeOnboarding.Show(onboarding, new Dictionary<string, object?>
            {
                ["HomeUrl"] = $"{cultureSegment}/",
                ["GetStartedUrl"] = $"{cultureSegment}/new",
                ["OnFilmStepChanged"] = EventCallback.Factory.Create<bool>(homeOnboarding, homeOnboarding.SetFilmStep),
                ["BringHeroIntoView"] = EventCallback.Factory.Create(homeOnboarding, homeOnboarding.BringHeroIntoView)
            });
        }

        // The film dialog needs the film's type before the tour's film step can be shown.
        filmType ??= Type.GetType(FilmTypeName, throwOnError: true);

        ShowOnboardingFilm();
    }

    /// <summary>
    /// Whether the stored record says the visitor completed or dismissed the tour.
    /// </summary>
    private static bool IsOnboardingClosed(string? record)
    {
        // A missing or blank record means the visitor has never closed the tour.
        if (string.IsNullOrWhiteSpace(record))
        {
            return false;
        }

        try
        {
            using var parsed = JsonDocument.Parse(record);

            if (parsed.RootElement.ValueKind is not JsonValueKind.Object)
            {
                return false;
            }

            // Property names match case-insensitively, so "Completed" and "completed" are read
            // alike.
            var properties = parsed.RootElement.EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);

            static bool IsTrue(Dictionary<string, JsonElement> p, string name)
                => p.TryGetValue(name, out var value) && value.ValueKind is JsonValueKind.True;

            // The record counts as closed only when its version is exactly the number 1 and
            // completed or dismissed is the JSON literal true. A string "true" or any other
            // version leaves the tour open.
            return properties.TryGetValue("version", out var version)
                && version.ValueKind is JsonValueKind.Number
                && version.GetInt32() is 1
                && (IsTrue(properties, "completed") || IsTrue(properties, "dismissed"));
        }
        catch (JsonException)
        {
            // A record that is not the tour's is no reason to withhold the tour from a visitor.
            return false;
        }
    }

    /// <summary>Runs when the tour enters or leaves its film step.</summary>
    private void OnFilmStepChanged() => InvokeAsync(ShowOnboardingFilm);

    /// <summary>
    /// Puts the welcome film on the page, or takes it off again, to match what the service wants while
    /// this page is the one on screen. A second trigger for a branch this page has already taken does nothing.
    /// </summary>
    private void ShowOnboardingFilm()
    {
        // Without a resolved film type the dialog cannot show the film, so the film step is
        // treated as not wanting one.
        var wantsFilm = homeOnboarding.IsOnFilmStep && filmType is not null;

        // The film is placed only when nothing is playing, so a film the visitor opened is never
        // replaced. It is removed only when it is the tour's own film.
        if (wantsFilm && playing is null)
        {
            playing = OnboardingFilm;
            isOnboardingFilm = true;
        }
        else if (!wantsFilm && isOnboardingFilm)
        {
            playing = null;
            isOnboardingFilm = false;
        }
        else
        {
            // Nothing changed, so no re-render is requested.
            return;
        }

        StateHasChanged();
    }

    /// <summary>
    /// Stops listening to the tour and clears the scroll-to-hero action when it is still this page's.
    /// </summary>
    private void StopWatchingOnboarding()
    {
        homeOnboarding.FilmStepChanged -= OnFilmStepChanged;

        // Delegates compare equal only when they share both the target and the method. This clears
        // the action only while it still points at this page instance, so a newer page that
        // replaced it keeps its own.
        if (homeOnboarding.ShowHero == new Func<Task>(BringHeroIntoView))
        {
            homeOnboarding.ShowHero = null;
        }
    }
}
