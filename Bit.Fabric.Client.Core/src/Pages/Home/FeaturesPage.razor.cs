/*
 * Builds the features page by hand with a RenderTreeBuilder. The page data comes first, with a
 * schema.org JSON-LD script on the new variant. Then comes a root div holding a hero, one band per
 * entry of Sections with extra bands inserted after four section ids, and trust, customers and
 * closing bands, followed by a sticky dock and a film dialog outside that div. Picture bands first
 * show only an ordered list of steps. After the first render, LoadPictures links a stylesheet,
 * loads assemblies where needed, resolves a component type by name and re-renders, so those bands
 * also draw that component through DynamicComponent. Every helper wraps its output in a region, so
 * the sequence numbers inside it only have to stay fixed and unique within that helper.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Common;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Client.Diagrams.Components;
using Bit.Fabric.Shared.Infrastructure.Attributes;
using Bit.Fabric.Shared.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

[Route("/features")]
[Route("{culture:nonfile?}/features")]
[AppResponseCache(SharedMaxAge = 60 * 60 * 24, MaxAge = 60 * 5)]
public partial class FeaturesPage : AppHomePageBase
{
    /// <summary>
    /// Assembly-qualified name that LoadPictures hands to Type.GetType with throwOnError set. It
    /// resolves only once its assembly is available, which is why the lazy load runs first on
    /// non-AOT builds.
    /// </summary>
    private const string PictureTypeName = "Bit.Fabric.Client.Diagrams.Components.AppHomePictureView, Bit.Fabric.Client.Diagrams";
    /// <summary>
    /// Assemblies fetched by the lazy loader before the picture type is resolved. On AOT builds
    /// this list is skipped entirely.
    /// </summary>
    private static readonly string[] PictureAssemblies = ["Bit.Fabric.Client.Diagrams.wasm", "Bit.Blow.wasm", "Bit.Bmotion.wasm"];

    /// <summary>The attribute that scopes the page's own stylesheet to its elements.</summary>
    private const string CssScope = "b-8t6kq1bhel";

    /// <summary>
    /// Injected settings. In the shown code they only supply the Windows download URL of the first
    /// entry in Tries.
    /// </summary>
    [AutoInject] private ClientCoreSettings clientCoreSettings = default!;

    /// <summary>
    /// Starts false. LoadPictures sets it after the first render so BuildRenderTree starts emitting
    /// the pictures' stylesheet link, and nothing here ever sets it back.
    /// </summary>
    private bool arePicturesWanted;
    /// <summary>
    /// Null until LoadPictures resolves the picture component type. While it is null, every picture
    /// band renders only its step list, without the is-behind class and without a DynamicComponent.
    /// </summary>
    private Type? pictureType;
    /// <summary>
    /// One parameter dictionary per picture band. Each is created on first use inside
    /// BuildPictureBand through a ref argument and assigned back here, so later renders hand
    /// DynamicComponent the same dictionary instead of building a new picture each time.
    /// </summary>
    private Dictionary<string, object?>? goingLiveParameters, protectionParameters, aiDlcParameters;

    /// <summary>
    /// Virtual switch that derived pages can override. When true, the page uses the Contents title
    /// and description without JSON-LD, the old hero with its values and comparison bands, and the
    /// cost band after the fast section.
    /// </summary>
    protected virtual bool IsOldHomePage => false;
    // Anchors of the bands that carry a picture, and the ids that choose the picture drawn in them.
    private const string GoingLivePicture = "going-live",
                         ProtectionPicture = "protection",
                         AiDlcPicture = "ai-dlc";

    /// <summary>
    /// Returns the JSON-LD text placed in the page head: a graph of a WebPage, an ItemList of the
    /// sections and a two-step BreadcrumbList. The three nodes point at each other through the
    /// "#webpage", "#list" and "#breadcrumb" fragments of CanonicalUrl.
    /// </summary>
    private string BuildFeaturesJsonLd()
    {
        var siteUrl = new Uri(NavigationManager.BaseUri).GetLeftPart(UriPartial.Authority);
        // Combines the site root with the culture-aware path of "/". A root-relative path replaces
        // any path of the base, so the home link always starts at the site root.
        var homeUrl = new Uri(new Uri(siteUrl), CultureInfoManager.GetCurrentCultureUrl("/")).ToString();
        // Read once because the ItemList name and the second breadcrumb share it.
        var listName = Localizer["FeaturesTitle"].Value;

        // Each schema has one job: WebPage describes the page and where it lives, and ItemList
        // only enumerates it.
        var webPage = new JsonObject
        {
            ["@type"] = "WebPage",
            ["@id"] = $"{CanonicalUrl}#webpage",
            ["url"] = CanonicalUrl,
            ["name"] = Localizer["FeaturesPageTitle"].Value,
            ["description"] = Localizer["FeaturesPageDescription"].Value,
            ["isPartOf"] = new JsonObject { ["@id"] = $"{siteUrl}/#website" },
            ["about"] = new JsonObject { ["@id"] = $"{siteUrl}/#software" },
            ["mainEntity"] = new JsonObject { ["@id"] = $"{CanonicalUrl}#list" },
            ["breadcrumb"] = new JsonObject { ["@id"] = $"{CanonicalUrl}#breadcrumb" }
        };

        // The invariant culture has an empty name. In that case inLanguage is left out rather than
        // written as an empty string.
        if (!string.IsNullOrWhiteSpace(CultureInfo.CurrentUICulture.Name))
        {
            webPage["inLanguage"] = CultureInfo.CurrentUICulture.Name;
        }

        // Built from the same Sections array that drives the visible bands, so adding, removing or
        // reordering a section changes both the bands and this list.
        var list = new JsonObject
        {
            ["@type"] = "ItemList",
            ["@id"] = $"{CanonicalUrl}#list",
            ["name"] = listName,
            ["itemListElement"] = new JsonArray([ .. Sections.Select((section, index) => (JsonNode)new JsonObject
            {
                // Positions are 1-based: the first section, index 0, becomes position 1. Each url
                // is CanonicalUrl plus "#" plus the section Id, the same value BuildSection passes
                // as the anchor of the band title.
                ["@type"] = "ListItem",
                ["position"] = index + 1,
                ["name"] = section.Title,
                ["url"] = $"{CanonicalUrl}#{section.Id}"
            }) ])
        };

        // Two levels. The home entry points to the culture-aware home URL built above, and the
        // second entry is this page under the list name.
        var breadcrumb = new JsonObject
        {
            ["@type"] = "BreadcrumbList",
            ["@id"] = $"{CanonicalUrl}#breadcrumb",
            ["itemListElement"] = new JsonArray(
            [
                new JsonObject
                {
                    // The first crumb takes its name from the shared "Home" resource rather than a
                    // page-specific key.
                    ["@type"] = "ListItem",
                    ["position"] = 1,
                    ["name"] = Localizer["Home"].Value,
                    ["item"] = homeUrl
                },
                new JsonObject
                {
                    ["@type"] = "ListItem",
                    ["position"] = 2,
                    ["name"] = listName,
                    ["item"] = CanonicalUrl
                }
            ])
        };

        // A single @context with an @graph lets the three nodes share one script block instead of
        // three separate scripts.
        var jsonLd = new JsonObject
        {
            ["@context"] = "https://schema.org",
            ["@graph"] = new JsonArray(webPage, list, breadcrumb)
        };

        // Returned as compact JSON. BuildPageData inserts it as a MarkupString, so it reaches the
        // script element without HTML encoding.
        return jsonLd.ToJsonString();
    }
    /// <summary>
    /// Each tuple is an icon name, a title and a text. As an expression-bodied property it re-reads
    /// the localizer on every access. Only the old hero uses it: the first three become pills and
    /// all six become value cards.
    /// </summary>
    private (string, string, string)[] Values => [
        ("Lock", Localizer["AppHomePrivacyFirst"], Localizer["AppHomeSelvaVexNeverSeesYourCodeDataOr"]),
        ("Savings", Localizer["AppHomeCostOptimized"], Localizer["AppHomeCostOptimizedText"]),
        ("ThisPC", Localizer["AppHomeYouOwnItAll"], Localizer["AppHomeTheCodeTheServerAndYourUsersDataAre"]),
        ("Permissions", Localizer["AppHomeZeroLockIn"], Localizer["AppHomeStandardOpenCodeThatRunsAnywhereKeep"]),
        ("Rocket", Localizer["AppHomeFullFeaturedFromDayOne"], Localizer["AppHomeYouNeverStartFromAnEmptyProjectWhat"]),
        ("People", Localizer["AppHomeAProTeamOfAIAgents"], Localizer["AppHomeAgentsThatWorkLikeASeasonedProduct"])
    ];

    /// <summary>
    /// Cascaded text direction. It is passed on to the picture component as its "Dir" parameter.
    /// </summary>
    [CascadingParameter] public BitDir? CurrentDir { get; set; }

    /// <summary>
    /// Runs only after the first render. The prerendered and first interactive output therefore
    /// contain only the step lists, and the pictures arrive in a later render.
    /// </summary>
    protected override async Task OnAfterFirstRenderAsync()
    {
        // The base work runs first so that the picture loading below cannot hold it up.
        await base.OnAfterFirstRenderAsync();

        // Awaited here, so a long assembly download keeps this method pending but does not block
        // rendering.
        await LoadPictures();
    }

    /// <summary>
    /// Two renders happen here: one as soon as the stylesheet is wanted, and one after the picture
    /// type is resolved. A failure leaves pictureType null, so the text step lists stay as the only
    /// content of the picture bands.
    /// </summary>
    private async Task LoadPictures()
    {
        // The stylesheet of the pictures is linked before they are loaded.
        arePicturesWanted = true;
        // Rendering before the download lets the stylesheet link reach the document while the
        // assemblies are still loading.
        StateHasChanged();

        try
        {
            // AOT builds have no separate assemblies to fetch, so only the type lookup runs there.
            if (AppPlatform.IsAot is false)
            {
                // Loads all three assemblies in one call. If this throws, the type lookup below is
                // never reached.
                await lazyAssemblyLoader.LoadAssembliesAsync(PictureAssemblies);
            }

            // With throwOnError true, a missing type throws instead of returning null. The
            // null-forgiving operator only silences the compiler.
            pictureType = Type.GetType(PictureTypeName, throwOnError: true)!;
            // Marshalled through InvokeAsync because the code resumes after awaits and must
            // re-render on the renderer's context.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception exp) when (exp is not OperationCanceledException)
        {
            // Reported with no visible message, and the page keeps working without pictures.
            // Cancellations are excluded by the filter and propagate to the caller.
            ExceptionHandler.Handle(exp, ExceptionDisplayKind.None);
        }
    }

    /// <summary>The parameters of the picture drawn in the band with the given id.</summary>
    private Dictionary<string, object?> PictureParameters(string id)
    {
        // A new AppHomePictures is created on each call. This stays cheap in practice because
        // BuildPictureBand caches the result per band.
        var pictures = new AppHomePictures(Localizer);
        // Any id other than the going-live and protection ids falls through to the AI DLC picture,
        // so a mistyped id still yields a picture, just the wrong one.
        var picture = id switch
        {
            GoingLivePicture => pictures.GoingLive(),
            ProtectionPicture => pictures.Protection(),
            _ => pictures.AiDlc()
        };

        // The keys must match parameter names of the dynamically resolved component, because
        // DynamicComponent passes them on by name.
        return new()
        {
            ["Picture"] = picture,
            ["Dir"] = CurrentDir
        };
    }

    /// <summary>
    /// Eight steps, each with both a title and a text. Its element type has a non-nullable text,
    /// which is why the call site needs a null-forgiving operator to pass it where nullable texts
    /// are expected.
    /// </summary>
    private (string, string)[] AiDlcSteps =>
    [
        (Localizer["AppHomeAiDlcAsk"], Localizer["AppHomeAiDlcAskText"]),
        (Localizer["AppHomeAiDlcQuestions"], Localizer["AppHomeAiDlcQuestionsText"]),
        (Localizer["AppHomeAiDlcPlan"], Localizer["AppHomeAiDlcPlanText"]),
        (Localizer["AppHomeAiDlcDesign"], Localizer["AppHomeAiDlcDesignText"]),
        (Localizer["AppHomeAiDlcBuild"], Localizer["AppHomeAiDlcBuildText"]),
        (Localizer["AppHomeAiDlcTests"], Localizer["AppHomeAiDlcTestsText"]),
        (Localizer["AppHomeAiDlcReview"], Localizer["AppHomeAiDlcReviewText"]),
        (Localizer["AppHomeAiDlcReady"], Localizer["AppHomeAiDlcReadyText"])
    ];

    /// <summary>
    /// Only the first step carries a text. BuildPictureBand renders the null texts of the other
    /// five as a bare strong title with no span.
    /// </summary>
    private (string, string?)[] GoingLiveSteps =>
    [
        (Localizer["AppHomeGoingLiveServed"], Localizer["AppHomeGoingLiveServedText"]),
        (Localizer["AppHomeGoingLiveOld"], null),
        (Localizer["AppHomeGoingLiveData"], null),
        (Localizer["AppHomeGoingLiveNew"], null),
        (Localizer["AppHomeGoingLiveBoth"], null),
        (Localizer["AppHomeGoingLiveGone"], null)
    ];

    /// <summary>
    /// The third step's text joins three localized labels with ", ". For labels A, B and C it reads
    /// "A, B, C" in every culture.
    /// </summary>
    private (string, string?)[] ProtectionSteps =>
    [
        (Localizer["AppHomeProtectionVisitors"], null),
        (Localizer["AppHomeProtectionFront"], Localizer["AppHomeProtectionFrontText"]),
        (Localizer["AppHomeProtectionServer"],
            $"{Localizer["AppHomeProtectionWebsite"]}, {Localizer["AppHomeProtectionData"]}, {Localizer["AppHomeProtectionDashboards"]}"),
        (Localizer["AppHomeProtectionTeam"], null),
        (Localizer["AppHomeProtectionStaff"], Localizer["AppHomeProtectionStaffText"]),
        (Localizer["AppHomeProtectionAnyone"], Localizer["AppHomeProtectionAnyoneText"])
    ];

    /// <summary>
    /// The grids of a section's features: when it has a showcase, the features up to the one the
    /// showcase follows, marked to show it after them, then the rest.
    /// </summary>
    private static IEnumerable<(AppHomeFeature[] Features, bool Folds)> GridsOf(AppHomeSection section)
    {
        // When the section has no showcase, split becomes 0 and the whole feature array is yielded
        // as one grid.
        var showcase = section.Showcase;
        // An `after` that is not a feature of the block just means no split.
        var split = showcase is null
            ? 0
            : Array.FindIndex(section.Features, f => f.Id == showcase.After) + 1;

        // Covers both the no-showcase case and an After id that is not found: FindIndex returns
        // -1, and -1 + 1 is 0. In both cases the showcase is never rendered.
        if (split is 0)
        {
            // A default bool is false, so this single grid is not followed by the showcase.
            yield return (section.Features, default);
            yield break;
        }

        // For a list of ten features with After on the third, index 2 gives split 3. This first
        // grid holds features 0 to 2 and is marked to fold in the showcase after it.
        yield return (section.Features[..split], true);
        // When After names the last feature, split equals the length and the empty remainder grid
        // is skipped.
        if (split < section.Features.Length)
        {
            // The remaining seven features of the ten-feature example form a second grid, which is
            // not followed by a showcase.
            yield return (section.Features[split..], default);
        }
    }

    /// <summary>
    /// Defines the bands in display order and the ItemList positions. It is rebuilt on every
    /// access, once per render and once more for the JSON-LD. BuildRenderTree matches the ids
    /// "platforms", "fast", "batteries" and "workbench" to insert extra bands, so renaming one of
    /// those silently drops its band. Feature ids follow the same rule: the AiDlcPicture constant
    /// is reused as a feature id here. A section LinkUrl starting with '/', such as the
    /// culture-aware "/for", opens in the same tab. Absolute links open in a new tab.
    /// </summary>
    private AppHomeSection[] Sections =>
    [
        new("platforms", Localizer["AppHomeEveryPlatformFromOneProject"],
            Localizer["AppHomeOneCodebaseBecomesYourAppsYour"],
            [
                new("apps", "CellPhone", Localizer["AppHomeAndroidIOSWindowsAndMacOS"],
                    Localizer["AppHomeRealAppsWithUnlimitedAccessToNative"], null, null, false),
                new("website", "Globe", Localizer["AppHomeAFastWebsiteSearchEnginesLove"],
                    Localizer["AppHomePagesThatOpenFastAndAreReadyFor"]),
                new("admin-panel", "BarChartVerticalFill", Localizer["AppHomeAnAdminPanel"],
                    Localizer["AppHomeTheBackOfficeForYouAndYourTeamInThe"]),
                new("tenants", "Org", Localizer["AppHomeManyCompaniesOneApp"],
                    Localizer["AppHomeMultiTenantAndSaaSReady"]),
                new("gdpr", "ShieldSolid", Localizer["AppHomeGDPRFriendly"],
                    Localizer["AppHomeUsersChooseWhatTheyAllowDownload"]),
                new("offline", "CloudDownload", Localizer["AppHomeWorksOffline"],
                    Localizer["AppHomeItKeepsWorkingWithoutAConnectionAnd"]),
                new("force-update", "Refresh", Localizer["AppHomeForceUpdate"],
                    Localizer["AppHomeWhenAVersionHasToGoItsUsersUpdate"])
            ]),
        new("identity", Localizer["AppHomeACompleteIdentitySolutionInsideYourProject"],
            Localizer["AppHomeNoIdentityProviderToPayAndYourUsers"],
            [
                new("social", "People", Localizer["AppHomeSocialSignIn"],
                    Localizer["AppHomeOneTapWithGoogleAppleMicrosoftAndThe"]),
                new("two-step", "CellPhone", Localizer["AppHomeTwoStepSignIn"],
                    Localizer["AppHomeACodeBySMSEmailOrAnAuthenticatorApp"]),
                new("magic", "Mail", Localizer["AppHomeMagicLinks"], Localizer["AppHomeMagicLinksText"]),
                new("quick-sign-in", "Signin", Localizer["AppHomeQuickSignIn"], Localizer["AppHomeQuickSignInText"]),
                new("return-url", "ReturnToSession", Localizer["AppHomeBackOnTheSamePage"],
                    Localizer["AppHomeStartSigningInOnYourPhoneOpenThe"]),
                new("face-id", "NUIFace", Localizer["AppHomeFaceID"], Localizer["AppHomeFaceIDText"]),
                new("fingerprint", "Fingerprint", Localizer["AppHomeFingerprint"], Localizer["AppHomeFingerprintText"]),
                new("elevated", "Lock", Localizer["AppHomeElevatedSessions"],
                    Localizer["AppHomeBeforeSomethingSensitiveProveItSYou"]),
                new("privileged", "Devices3", Localizer["AppHomePrivilegedSessions"],
                    Localizer["AppHomeLimitHowManyDevicesAnAccountCanUseAt"]),
                new("accounts", "Contact", Localizer["AppHomeSeveralAccounts"],
                    Localizer["AppHomeSwitchBetweenAccountsWithoutSigning"]),
                new("groups", "Permissions", Localizer["AppHomeFeaturesByUserGroup"],
                    Localizer["AppHomeSensitiveFeaturesForAdminsNewOnesFor"]),
                new("ai-sign-in", "Robot", Localizer["AppHomeSignInFromYourAI"],
                    Localizer["AppHomeWithOAuth21TheAIYouUseEveryDayCan"]),
                new("sso", "ContactCard", Localizer["AppHomeEnterpriseSingleSignOn"],
                    Localizer["AppHomeEnterpriseSingleSignOnText"]),
                new("recaptcha", "Blocked2", "reCAPTCHA", Localizer["AppHomeReCAPTCHAText"]),
                new("firewall", "Shield", Localizer["AppHomeFirewallAndDDoSProtection"],
                    Localizer["AppHomeFirewallAndDDoSProtectionText"])
            ]),
        new("assistant", Localizer["AppHomeAnAIAssistantThatStaysOnTopic"],
            Localizer["AppHomeItAnswersAboutYourAppAndNothingElse"],
            [
                new("focused", "Chat", Localizer["AppHomeFocused"],
                    Localizer["AppHomeOffTopicQuestionsArePolitelyTurned"]),
                new("device-support", "CellPhone", Localizer["AppHomeSupportThatKnowsTheDevice"],
                    Localizer["AppHomeHowToInstallTheAppOnEdgeOnWindowsIs"]),
                new("search-data", "Search", Localizer["AppHomeSearchesYourData"],
                    Localizer["AppHomeProductsOrdersAnythingInYourDatabase"]),
                new("images", "Photo2", Localizer["AppHomeSafeWithImages"],
                    Localizer["AppHomeItWritesTheirAltTextsAndTurns"]),
                new("handover", "Contact", Localizer["AppHomeHandsOverToAPerson"],
                    Localizer["AppHomeWhenItCanTHelpAHumanTakesOver"]),
                new("human-in-the-loop", "Touch", Localizer["AppHomeHumanInTheLoop"],
                    Localizer["AppHomeHumanInTheLoopText"]),
                new("voice", "Microphone", Localizer["AppHomeVoiceAndFiles"],
                    Localizer["AppHomeTextToSpeechSpeechToTextLiveVoiceAnd"]),
                new("brain", "Settings", Localizer["AppHomeABrainYouShape"],
                    Localizer["AppHomeChangeHowItBehavesFromInsideYourApp"]),
                new("agentic", "Robot", Localizer["AppHomeReadyForAIAgents"],
                    Localizer["AppHomeBuiltForAgenticAIWithMicrosoftAgent"]),
                new("mcp", "PlugConnected", Localizer["AppHomeMcpYourAppInsideTheirAI"],
                    Localizer["AppHomeMcpYourAppInsideTheirAIText"])
            ]),
        new("languages", Localizer["AppHomeEveryLanguageBothDirectionsAnyTime"],
            Localizer["AppHomeYourAppSpeaksToEachUserInTheirOwn"],
            [
                new("rtl", "LocaleLanguage", Localizer["AppHomeRightToLeftAndLeftToRight"],
                    Localizer["AppHomePersianAndArabicLookAsRightAsEnglish"]),
                new("time-zone", "Clock", Localizer["AppHomeTheTimeZoneTheUserPicks"],
                    Localizer["AppHomeSetInTheAppSMenuAndEveryDateAndTime"]),
                new("translator", "Translate", Localizer["AppHomeAnAITranslator"],
                    Localizer["AppHomeNewLanguagesTranslatedForYou"]),
                new("found", "Search", Localizer["AppHomeFoundInEveryLanguage"],
                    Localizer["AppHomeGoogleAndBingIndexEachLanguageSOwn"])
            ]),
        new("workbench", Localizer["AppHomeDesignWithTheRealThing"],
            Localizer["AppHomeTheWorkbenchShowsYourPagesOnSample"],
            [
                new("any-ai", "Robot", Localizer["AppHomeWorksWithAnyAI"],
                    Localizer["AppHomeNotTiedToOneCompanySDesignTool"]),
                new("real-components", "Color", Localizer["AppHomeRealComponents"],
                    Localizer["AppHomePagesAreDrawnWithTheComponentsTheApp"]),
                new("states", "Devices3", Localizer["AppHomeEveryStateEveryDevice"],
                    Localizer["AppHomePhonesTabletsAndDesktopsLightAndDark"]),
                new("side-by-side", "Devices2", Localizer["AppHomeSideBySideOnEveryDevice"],
                    Localizer["AppHomeSideBySideOnEveryDeviceText"]),
                new("screenshots", "DesktopScreenshot", Localizer["AppHomeStoreScreenshots"],
                    Localizer["AppHomeStoreScreenshotsText"]),
                new("flows", "Flow", Localizer["AppHomeFlowsBetweenYourPages"],
                    Localizer["AppHomeFlowsBetweenYourPagesText"])
            ]),
        new("growth", Localizer["AppHomeGrowKeepAndEarn"],
            Localizer["AppHomeWhatBringsUsersBackIsAlreadyWiredIn"],
            [
                new("review", "FavoriteStar", Localizer["AppHomeStoreReviews"],
                    Localizer["AppHomeAskForARatingInsideTheAppAtTheRight"]),
                new("messages", "Mail", Localizer["AppHomeEmailAndSMS"],
                    Localizer["AppHomeSendThemFromYourOwnApp"]),
                new("push", "Ringer", Localizer["NewProjectPush"],
                    Localizer["AppHomeFreeOfChargeOnTheWebAndroidIOSAnd"]),
                new("links", "Link", Localizer["AppHomeUniversalLinksAndAppLinks"],
                    Localizer["AppHomeALinkOpensInTheAppWhenItIsInstalled"]),
                new("ads", "Money", Localizer["AppHomeRewardedAds"],
                    Localizer["AppHomeLetUsersEarnSomethingByWatchingAnAd"]),
                new("payments", "ShoppingCart", Localizer["AppHomePayments"],
                    Localizer["AppHomeTakePaymentsInTheApp"])
            ]),
        new("admin", Localizer["AppHomeAnAdminPanelThatKeepsUp"],
            Localizer["AppHomeForThePeopleWhoRunTheBusinessEvery"],
            [
                new("live-dashboard", "BarChartVerticalFill", Localizer["AppHomeALiveDashboard"],
                    Localizer["AppHomeNumbersUpdateByThemselvesAsThings"]),
                new("concurrency", "People", Localizer["AppHomeNoLostChanges"],
                    Localizer["AppHomeWhenTwoPeopleEditTheSameThingThe"]),
                new("database", "Database", Localizer["AppHomeYourChoiceOfDatabase"],
                    Localizer["AppHomeSQLServerPostgreSQLMySQLOrSQLite"], Note: DatabaseNote)
            ]),
        new("windows", Localizer["AppHomeAWindowsAppForTheCounterToo"],
            Localizer["AppHomeOneFileToRunAndItKeepsItselfUpToDate"],
            [
                new("portable", "WindowsLogo", Localizer["AppHomePortable"],
                    Localizer["AppHomeNoInstallerNeededAndItRunsOnWindows7"]),
                new("updates", "Sync", Localizer["AppHomeUpdatesItself"],
                    Localizer["AppHomeEveryUserGetsTheLatestVersionWithout"]),
                new("kiosk", "TVMonitor", Localizer["AppHomeKioskMode"],
                    Localizer["AppHomeOnlyYourAppOnTheScreenForShops"])
            ]),
        new("batteries", Localizer["AppHomeBatteriesIncluded"],
            Localizer["AppHomeThePartsOfAnAppNobodyWantsToBuild"],
            [
                new("components", "Puzzle", Localizer["AppHome100Components"],
                    Localizer["AppHomeDataGridSchedulerChartsRichText"]),
                new("image-editor", "Photo2", Localizer["AppHomeImageEditor"],
                    Localizer["AppHomeCropResizeAndDrawOnImagesInTheApp"]),
                new("scanner", "QRCode", Localizer["AppHomeBarcodeScanner"],
                    Localizer["AppHomeScanQRCodesAndBarcodesWithTheCamera"]),
                new("rebrand", "Color", Localizer["AppHomeRebrand"],
                    Localizer["AppHomeShowTheAIASiteOrADesignYouLikeAnd"]),
                new("port", "Forward", Localizer["AppHomePort"],
                    Localizer["AppHomeBringAnAppYouAlreadyHaveOverFeature"]),
                new("deploy", "Rocket", Localizer["AppHomeDeploy"],
                    Localizer["AppHomeToYourOwnServerEasilyAndSecurelyAtA"]),
                new("troubleshoot", "Repair", Localizer["AppHomeTroubleshoot"],
                    Localizer["AppHomeTellYourAIWhatWentWrongOnTheLiveApp"]),
                new("dev-mcp", "PlugConnected", Localizer["AppHomeYourAILooksIntoTheLiveApp"],
                    Localizer["AppHomeYourAILooksIntoTheLiveAppText"]),
                new(AiDlcPicture, "TestBeaker", Localizer["AppHomeAIDLC"],
                    Localizer["AppHomeTheAIWorksLikeATeamOfExperienced2"]),
                new("up-to-date", "PostUpdate", Localizer["AppHomeAlwaysUpToDate"],
                    Localizer["AppHomeOurTeamMakes500ImprovementsAMonthOn"])
            ],
            Localizer["AppHomeSeeEveryComponent"],
            "https://blazorui.norletec.dev",
            Showcase: new("scanner", Localizer["AppHomeShowcaseTitle"], Localizer["AppHomeShowcaseIntro"],
            [
                new("data-grid", "Table", Localizer["AppHomeDataGrid"], Localizer["AppHomeDataGridText"],
                    Url: "https://blazorui.norletec.dev/components/datagrid#example2"),
                new("full-calendar", "Calendar", Localizer["AppHomeFullCalendar"],
                    Localizer["AppHomeFullCalendarText"],
                    Url: "https://blazorui.norletec.dev/components/fullcalendar#example1"),
                new("map", "MapPin", Localizer["AppHomeMap"], Localizer["AppHomeMapText"],
                    Url: "https://blazorui.norletec.dev/components/map#example2"),
                new("pdf-viewer", "PDF", Localizer["AppHomePdfViewer"], Localizer["AppHomePdfViewerText"],
                    Url: "https://blazorui.norletec.dev/components/pdfviewer#example1"),
                new("charts", "PieDouble", Localizer["AppHomeCharts"], Localizer["AppHomeChartsText"],
                    Url: "https://blazorui.norletec.dev/components/chart#pie-pie"),
                new("file-upload", "CloudUpload", Localizer["AppHomeFileUpload"], Localizer["AppHomeFileUploadText"],
                    Url: "https://blazorui.norletec.dev/components/fileupload#example16"),
                new("resource-timeline", "TimelineMatrixView", Localizer["AppHomeResourceTimeline"],
                    Localizer["AppHomeAndManyOtherComponents"],
                    Url: "https://blazorui.norletec.dev/components/resourcetimeline#example10")
            ])),
        new("fast", Localizer["AppHomeFastAndWatchedOver"],
            Localizer["AppHomeLowerCostsFasterPagesAndErrorsYou"],
            [
                new("caching", "SpeedHigh", Localizer["AppHomeCaching"],
                    Localizer["AppHomePagesFilesAndDataServedFromCloseTo"]),
                new("telemetry", "Health", Localizer["AppHomeTelemetry"],
                    Localizer["AppHomeErrorsCaughtAndReportedWithSmart"]),
                new("zero-downtime", "Rocket", Localizer["AppHomeZeroDowntimeDeployment"],
                    Localizer["AppHomeNewVersionsGoLiveWhileYourUsersKeep"])
            ]),
        new("watch", Localizer["AppHomeWeWatchOverItOnceItSLive"],
            Localizer["AppHomeSelvaVexKeepsAnEyeOnYourLiveAppAnd"],
            [
                new("health", "Heart", Localizer["AppHomeHealthMonitoring"],
                    Localizer["AppHomeTheDatabaseEmailSMSAndTheRestChecked"]),
                new("websites", "Website", Localizer["AppHomeEverythingYouRunEvenAWordPressBlog"],
                    Localizer["AppHomeListYourLandingPageBlogAndDocsIn"]),
                new("email-delivery", "MailCheck", Localizer["AppHomeEmailThatReachesTheInbox"],
                    Localizer["AppHomeYourDomainSSPFAndDMARCChecked"]),
                new("security-scan", "Shield", Localizer["AppHomeSecurityScanner"],
                    Localizer["AppHomeAdminPagesLeftOpenDefaultPasswords"]),
                new("performance-scan", "Stopwatch", Localizer["AppHomePerformanceScanner"],
                    Localizer["AppHomeHowFastYourPagesOpenWithAFixYourAI"]),
                new("seo-scan", "Search", Localizer["AppHomeSEOScanner"],
                    Localizer["AppHomeWhatKeepsYourPagesOutOfGoogleAndBing"]),
                new("accessibility-scan", "AccessibilityChecker",
                    Localizer["AppHomeAccessibilityScanner"], Localizer["AppHomeWhetherEveryoneCanUseYourAppScreen"]),
                new("status-page", "SyncStatus", Localizer["AppHomeAStatusPage"],
                    Localizer["AppHomeOnYourOwnDomainSoYourCustomersSee"]),
                new("alerts", "Ringer", Localizer["AppHomeAlertsInSlackTeamsAndDiscord"],
                    Localizer["AppHomeYourTeamHearsItWhereItAlreadyTalks"])
            ], Note: Localizer["AppHomeSelvaVexSeesEveryNewDeploymentOfYours"]),
        new("agents", Localizer["AppHomeWorksWithEveryAgentOnEveryComputer"],
            Localizer["AppHomeBringTheAIYouAlreadyPayFor"],
            [
                new("agents", "Robot", Localizer["AppHomeGitHubCopilotClaudeGemini"],
                    Localizer["AppHomeOrAModelRunningOnYourOwnComputer2"]),
                new("os", "ThisPC", Localizer["AppHomeMacOSWindowsAndLinux"],
                    Localizer["AppHomeBuildOnWhicheverComputerYouHave"], Note: ComputersNote)
            ], Localizer["ForSeeEveryAgent"],
            CultureInfoManager.GetCurrentCultureUrl("/for"))
    ];

    /// <summary>
    /// Rebuilt on each access with an empty list, so only its two texts carry content. It is
    /// attached to the database feature of the admin section.
    /// </summary>
    private AppHomeNote DatabaseNote => new(
        Localizer["AppHomeYourAppComesWithPostgreSQLFastProven"],
        [],
        Localizer["AppHomeIfAClientOfYoursWantsAnotherDatabase"]);

    /// <summary>
    /// The middle list pairs each development computer with the localized set of targets it can
    /// build for. It is attached to the os feature of the agents section.
    /// </summary>
    private AppHomeNote ComputersNote => new(
        Localizer["AppHomeBuildOnWhicheverComputerYouHaveWhile"],
        [("Windows", Localizer["AppHomeAndroidWindowsAndTheWeb"]), ("macOS", Localizer["AppHomeAndroidIOSMacOSAndTheWeb"]), ("Linux", Localizer["AppHomeAndroidAndTheWeb"])],
        Localizer["AppHomeThatSOnlyForTryingThemAsYouBuildYou"]);

    /// <summary>
    /// Four labels. BuildLanding draws each as a full circular meter at 100.
    /// </summary>
    private string[] Scores =>
    [
        Localizer["AppHomePerformance"],
        Localizer["Accessibility"],
        Localizer["AppHomeBestPractices"],
        Localizer["AppHomeSEO"]
    ];

    /// <summary>
    /// Each tuple is a display name, a localized description and an external URL. BuildCustomers
    /// renders them in order as carousel items with a visit link.
    /// </summary>
    private (string, string, string)[] Customers =>
    [
        ("Contoso Machines", Localizer["AppHomeAnIoTAndMachineLearningPlatformFor"], "https://contoso-machines.example/"),
        ("Fabrikam Learning", Localizer["AppHomeAppsForMoreThan500000Students"], "https://fabrikam-learning.example/"),
        ("Tailspin Transport", Localizer["AppHomeAppsForDrivers"], "https://tailspin.example/en/"),
        ("Woodgrove Labs", Localizer["AppHomeEveryAppItBuildsAgentStudioAmongThem"], "https://woodgrove.example/agent-studio")
    ];

    /// <summary>
    /// Each entry is a name, a text and any number of (label, URL) links. The Windows URL of the
    /// first entry comes from the injected settings. In BuildTries each URL is passed as a button
    /// Href as it stands, null included.
    /// </summary>
    private AppHomeTry[] Tries =>
    [
        new("bit Fabric", Localizer["AppHomeSelvaVexItselfIsBuiltWithSelvaVex"],
            (Localizer["AppHomeWeb"], "https://fabric.example"),
            ("Android", null),
            ("iOS", null),
            ("Windows", clientCoreSettings.WindowsDownloadUrl),
            ("macOS", null)),
        new(Localizer["AppHomeAdminPanelDemo"], Localizer["AppHomeABackOfficeBuiltOnTheSameTemplateA"],
            (Localizer["AppHomeWeb"], "https://adminpanel.norletec.dev/"),
            ("Android", "https://play.google.com/store/apps/details?id=com.norletec.AdminPanel.Template"),
            ("iOS", "https://apps.apple.com/app/bit-adminpanel/id6450611349"),
            ("Windows", "https://windows-admin.norletec.dev/AdminPanel.Client.Windows-win-Setup.exe"),
            ("macOS", "https://apps.apple.com/app/bit-adminpanel/id6450611349")),
        new(Localizer["AppHomeSalesDemo"], Localizer["AppHomeAShopBuiltOnTheSameTemplateProduct"],
            (Localizer["AppHomeWeb"], "https://sales.norletec.dev/"))
    ];

    /// <summary>
    /// Fixed sequence numbers let the diff match the same frames across renders. Extra bands use
    /// their own numbers, 8 to 13, so those that appear only after certain sections do not shift
    /// the frames of the section bands.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Emitted before and outside the root div, so title, description and head content do not
        // depend on the page layout.
        BuildPageData(builder, 0);

        // Appears only after LoadPictures has asked for it, so the first render stays free of the
        // pictures' stylesheet.
        if (arePicturesWanted)
        {
            // Carries the scope attribute like every element built here. The page's scoped style
            // rules only match elements that carry it.
            builder.AddMarkupContent(1, $"<link rel=\"stylesheet\" href=\"_content/Bit.Blow/bit-blow.css\" {CssScope}>");
        }

        // Everything up to the closing band sits in this div. The dock and the film dialog are
        // added after it is closed.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ah-page");
        builder.AddAttribute(4, CssScope);

        // The two heroes use different sequence numbers, so the renderer treats them as distinct
        // content rather than diffing one into the other.
        if (IsOldHomePage)
        {
            BuildOldHero(builder, 5);
        }
        else
        {
            BuildHero(builder, 6);
        }

        // Every section band shares sequence 7 and relies on ordering within the loop. The extra
        // bands follow their section: Tries after platforms, cost (old page only) and two picture
        // bands after fast, the AI DLC band after batteries, and the landing band after workbench.
        foreach (var section in Sections)
        {
            // The extra bands below are written after their section band, so they appear right
            // after it in the document.
            BuildSection(builder, 7, section);

            if (section.Id == "platforms")
            {
                BuildTries(builder, 8);
            }

            if (section.Id == "fast")
            {
                // The cost calculator appears only on the old page and, when present, comes before
                // the going-live picture band.
                if (IsOldHomePage)
                {
                    BuildCost(builder, 9);
                }

                // The parameter field is passed by ref so that the dictionary BuildPictureBand
                // creates on first use is stored back into the field for later renders.
                BuildPictureBand(builder, 10, GoingLivePicture, Localizer["AppHomeGoingLiveTitle"],
                    Localizer["AppHomeGoingLiveIntro"], GoingLiveSteps, ref goingLiveParameters);
                BuildPictureBand(builder, 11, ProtectionPicture, Localizer["AppHomeProtectionTitle"],
                    Localizer["AppHomeProtectionIntro"], ProtectionSteps, ref protectionParameters);
            }

            if (section.Id == "batteries")
            {
                BuildPictureBand(builder, 12, AiDlcPicture, Localizer["AppHomeAiDlcTitle"],
                    Localizer["AppHomeAiDlcIntro"], AiDlcSteps!, ref aiDlcParameters);
            }

            // Renders the landing scores band after the workbench section.
            if (section.Id == "workbench")
            {
                BuildLanding(builder, 13);
            }
        }

        // The closing three bands come after every section and its extra bands.
        BuildTrust(builder, 14);
        BuildCustomers(builder, 15);
        BuildFinal(builder, 16);

        // Closes the root div opened above. The dock and the dialog therefore sit outside the page
        // wrapper and its class.
        builder.CloseElement();

        // The dock holds a third Get Started button that only becomes usable when IsCtaShown is
        // true.
        BuildDock(builder, 17);

        // Always part of the tree. Whether it plays, and which film, depends on the playing and
        // filmType values at render time.
        builder.OpenComponent<AppHomeFilmDialog>(18);
        builder.AddComponentParameter(19, "Playing", playing);
        builder.AddComponentParameter(20, "FilmType", filmType);
        // The close handler is wrapped by WrapHandled before being turned into a callback bound to
        // this component.
        builder.AddComponentParameter(21, "OnClose", EventCallback.Factory.Create(this, WrapHandled(CloseFilm)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Picks one of two page-data blocks. Their distinct sequence numbers, 0 to 2 and 3 to 6, keep
    /// their frames apart.
    /// </summary>
    private void BuildPageData(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        // The old page reuses the Contents title and description and adds no structured data.
        if (IsOldHomePage)
        {
            builder.OpenComponent<AppPageData>(0);
            builder.AddComponentParameter(1, "PageTitle", Localizer["ContentsPageTitle"].Value);
            builder.AddComponentParameter(2, "Description", Localizer["ContentsPageDescription"].Value);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<AppPageData>(3);
            builder.AddComponentParameter(4, "PageTitle", Localizer["FeaturesPageTitle"].Value);
            builder.AddComponentParameter(5, "Description", Localizer["FeaturesPageDescription"].Value);
            // Passed as a fragment, so the JSON-LD is rebuilt whenever this fragment renders and
            // always reflects the current culture and sections.
            builder.AddComponentParameter(6, "Head", (RenderFragment)(head =>
            {
                head.OpenElement(0, "script");
                head.AddAttribute(1, "type", "application/ld+json");
                head.AddAttribute(2, CssScope);
                // The cast to MarkupString keeps quotes and angle brackets in the JSON from being
                // HTML-encoded inside the script element.
                head.AddContent(3, (MarkupString)BuildFeaturesJsonLd());
                head.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds three regions in a row: a hero with a multi-line title and pills, a values band with
    /// cards, and a comparison band.
    /// </summary>
    private void BuildOldHero(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ah-hero");
        builder.AddAttribute(2, CssScope);
        // The trailing newline and spaces are emitted as part of the markup, giving the same
        // whitespace after the eyebrow span that template markup would.
        builder.AddMarkupContent(3, $"<span class=\"ah-eyebrow\" {CssScope}>bit Fabric</span>\n            ");
        // The title is rendered as an h1 but styled as H2. Each sentence of HeroTitleSentences
        // gets its own line span, so no line-break markup is needed.
        AddText(builder, 4, BitTypography.H2, content =>
        {
            foreach (var sentence in HeroTitleSentences)
            {
                content.OpenElement(0, "span");
                content.AddAttribute(1, "class", "ah-hero-line");
                content.AddAttribute(2, CssScope);
                content.AddContent(3, sentence);
                content.CloseElement();
            }
        }, element: "h1", cssClass: "ah-hero-title");
        AddText(builder, 5, BitTypography.Body1, Localizer["AppHomeYourAppStartsFullFeaturedNotFromAn"],
            muted: true, cssClass: "ah-hero-lead");
        BuildHeroActions(builder, 6);
        builder.OpenElement(7, "ul");
        builder.AddAttribute(8, "class", "ah-pills");
        builder.AddAttribute(9, "aria-label", Localizer["AppHomeWhatWeAdd"].Value);
        builder.AddAttribute(10, CssScope);
        // With six values, Take(3) yields the first three, so the pills show the Lock, Savings and
        // ThisPC entries.
        foreach (var (icon, title, _) in Values.Take(3))
        {
            builder.OpenElement(11, "li");
            builder.AddAttribute(12, CssScope);
            builder.OpenComponent<BitIcon>(13);
            builder.AddComponentParameter(14, "IconName", icon);
            builder.CloseComponent();
            builder.AddContent(15, title);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "section");
        builder.AddAttribute(17, "class", "ah-band");
        builder.AddAttribute(18, "id", "ah-values");
        builder.AddAttribute(19, "aria-labelledby", "ah-values-title");
        builder.AddAttribute(20, CssScope);
        BuildBandHead(builder, 21, "values", Localizer["AppHomeWhatWeAdd"]);
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "ah-values");
        builder.AddAttribute(24, CssScope);
        // Every value, the three pill entries included, is drawn as a card with a filled circular
        // icon, an h3 title and muted text.
        foreach (var (icon, title, text) in Values)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "ah-value");
            builder.AddAttribute(27, CssScope);
            builder.OpenComponent<BitIcon>(28);
            builder.AddComponentParameter(29, "IconName", icon);
            builder.AddComponentParameter(30, "Variant", BitVariant.Fill);
            builder.AddComponentParameter(31, "Circular", true);
            builder.AddComponentParameter(32, "Class", "ah-value-icon");
            builder.CloseComponent();
            AddText(builder, 33, BitTypography.H6, title, element: "h3");
            AddText(builder, 34, BitTypography.Body2, text, muted: true);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35, "section");
        builder.AddAttribute(36, "class", "ah-band");
        builder.AddAttribute(37, "id", "ah-compare");
        builder.AddAttribute(38, "aria-labelledby", "ah-compare-title");
        builder.AddAttribute(39, CssScope);
        // The comparison component gets no parameters and renders entirely from its own state.
        BuildBandHead(builder, 40, "compare", Localizer["AppHomeCompareTitle"], Localizer["AppHomeCompareIntro"]);
        builder.OpenComponent<AppHomeComparison>(41);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// The new hero has only a title, a lead and the actions. Like the old one, it renders its
    /// title as an h1 styled as H2.
    /// </summary>
    private void BuildHero(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ah-hero");
        builder.AddAttribute(2, CssScope);
        AddText(builder, 3, BitTypography.H2, Localizer["FeaturesTitle"], element: "h1", cssClass: "ah-hero-title");
        AddText(builder, 4, BitTypography.Body1, Localizer["FeaturesLead"], muted: true, cssClass: "ah-hero-lead");
        BuildHeroActions(builder, 5);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared by both heroes. Whichever one is rendered supplies the element captured into
    /// heroActions.
    /// </summary>
    private void BuildHeroActions(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ah-actions");
        builder.AddAttribute(2, CssScope);
        // The capture callback runs on each render that creates this element, so heroActions
        // always refers to the div currently in the document.
        builder.AddElementReferenceCapture(3, value => heroActions = value);
        AddGetStarted(builder, 4);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The band id is "ah-" plus the section Id, and the heading it is labelled by is that id plus
    /// "-title". For "platforms" these are ah-platforms and ah-platforms-title.
    /// </summary>
    private void BuildSection(RenderTreeBuilder builder, int sequence, AppHomeSection section)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ah-band");
        builder.AddAttribute(2, "id", "ah-" + section.Id);
        builder.AddAttribute(3, "aria-labelledby", "ah-" + section.Id + "-title");
        builder.AddAttribute(4, CssScope);
        // The anchor is the bare section Id, the same value the JSON-LD uses as the URL fragment
        // for this section.
        BuildBandHead(builder, 5, section.Id, section.Title, section.Intro);

        // Yields one grid when there is no split, and at most two otherwise. The showcase follows
        // only the first grid.
        foreach (var (features, folds) in GridsOf(section))
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "ah-grid");
            builder.AddAttribute(8, CssScope);
            foreach (var feature in features)
            {
                builder.OpenComponent<AppHomeFeatureCard>(9);
                builder.AddComponentParameter(10, "Feature", feature);
                builder.AddComponentParameter(11, "HeadingElement", "h3");
                // Each card reports explain requests with its own feature. The handler is wrapped
                // by WrapHandled before the callback is built.
                builder.AddComponentParameter(12, "OnExplain",
                    EventCallback.Factory.Create<AppHomeFeature>(this, WrapHandled<AppHomeFeature>(Explain)));
                builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(content =>
                {
                    // This content exists only while prerendering and only for explained features.
                    // It puts the feature's text into the served HTML as a hidden paragraph.
                    // Interactive renders emit nothing here.
                    if (InPrerenderSession && feature.Explained)
                    {
                        content.OpenElement(0, "p");
                        content.AddAttribute(1, "hidden");
                        content.AddAttribute(2, CssScope);
                        content.AddContent(3, TextOf(feature));
                        content.CloseElement();
                    }
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Folds is true only for the first grid of a split section. The pattern also binds the
            // showcase, so a null showcase is never passed on.
            if (folds && section.Showcase is { } showcase)
            {
                BuildShowcase(builder, 14, showcase);
            }
        }

        // A section note is shown with a fixed Sync icon in the primary color, followed by the
        // muted note text.
        if (section.Note is not null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "ah-band-note");
            builder.AddAttribute(17, CssScope);
            builder.OpenComponent<BitIcon>(18);
            builder.AddComponentParameter(19, "IconName", "Sync");
            builder.AddComponentParameter(20, "Color", BitColor.Primary);
            builder.AddComponentParameter(21, "FontSize", "1.125rem");
            builder.AddComponentParameter(22, "Class", "ah-band-note-icon");
            builder.CloseComponent();
            AddText(builder, 23, BitTypography.Body2, section.Note, muted: true);
            builder.CloseElement();
        }

        // The link text comes from LinkText, which is only read when LinkUrl is set.
        if (section.LinkUrl is not null)
        {
            builder.OpenComponent<BitLink>(24);
            builder.AddComponentParameter(25, "Href", section.LinkUrl);
            // Site-relative paths such as "/for" stay in the same tab. Any other URL opens in a
            // new tab.
            builder.AddComponentParameter(26, "Target", section.LinkUrl.StartsWith('/') ? null : "_blank");
            builder.AddComponentParameter(27, "Class", "ah-band-link");
            builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(content => content.AddContent(0, section.LinkText)));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The showcase sits in an accordion whose heading level 3 sits under the band's h2. Its cards
    /// therefore use h4 and get no explain callback and no child content.
    /// </summary>
    private void BuildShowcase(RenderTreeBuilder builder, int sequence, AppHomeShowcase showcase)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BitAccordion>(0);
        builder.AddComponentParameter(1, "Title", showcase.Title);
        builder.AddComponentParameter(2, "IconName", "Puzzle");
        builder.AddComponentParameter(3, "HeadingLevel", 3);
        // Asks the accordion to hide its closed content in a way the browser can still find. The
        // cards stay in the document while collapsed.
        builder.AddComponentParameter(4, "HiddenUntilFound", true);
        builder.AddComponentParameter(5, "Class", "ah-showcase");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(0, "div");
            body.AddAttribute(1, "class", "ah-showcase-body");
            body.AddAttribute(2, CssScope);
            AddText(body, 3, BitTypography.Body1, showcase.Intro, muted: true);
            body.OpenElement(4, "div");
            body.AddAttribute(5, "class", "ah-grid");
            body.AddAttribute(6, CssScope);
            foreach (var feature in showcase.Features)
            {
                body.OpenComponent<AppHomeFeatureCard>(7);
                body.AddComponentParameter(8, "Feature", feature);
                body.AddComponentParameter(9, "HeadingElement", "h4");
                body.CloseComponent();
            }
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one article per entry of Tries, each with an h3 name, a muted text and a list of
    /// link buttons.
    /// </summary>
    private void BuildTries(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ah-band");
        builder.AddAttribute(2, "id", "ah-try");
        builder.AddAttribute(3, "aria-labelledby", "ah-try-title");
        builder.AddAttribute(4, CssScope);
        BuildBandHead(builder, 5, "try", Localizer["AppHomeSeeItForYourself"], Localizer["AppHomeRealAppsBuiltTheWayYoursWillBeOpen"]);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "ah-tries");
        builder.AddAttribute(8, CssScope);
        foreach (var app in Tries)
        {
            builder.OpenElement(9, "article");
            builder.AddAttribute(10, "class", "ah-try");
            builder.AddAttribute(11, CssScope);
            AddText(builder, 12, BitTypography.H6, app.Name, element: "h3");
            AddText(builder, 13, BitTypography.Body2, app.Text, muted: true);
            builder.OpenElement(14, "ul");
            builder.AddAttribute(15, "class", "ah-try-links");
            // The list's accessible name is the "AppHomeOpen" resource formatted with the app
            // name, so each list is labelled after its app.
            builder.AddAttribute(16, "aria-label", Localizer["AppHomeOpen", app.Name].Value);
            builder.AddAttribute(17, CssScope);
            // Every link becomes a small outline button that opens in a new tab with its label as
            // content.
            foreach (var (label, url) in app.Links)
            {
                builder.OpenElement(18, "li");
                builder.AddAttribute(19, CssScope);
                builder.OpenComponent<BitButton>(20);
                builder.AddComponentParameter(21, "Variant", BitVariant.Outline);
                builder.AddComponentParameter(22, "Size", BitSize.Small);
                builder.AddComponentParameter(23, "Href", url);
                builder.AddComponentParameter(24, "Target", "_blank");
                builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Only called for the old page, after the fast section. The calculator is told to use h3
    /// headings under the band's h2.
    /// </summary>
    private void BuildCost(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ah-band");
        builder.AddAttribute(2, "id", "ah-cost");
        builder.AddAttribute(3, "aria-labelledby", "ah-cost-title");
        builder.AddAttribute(4, CssScope);
        BuildBandHead(builder, 5, "cost", Localizer["AppHomeCostTitle"], Localizer["AppHomeCostIntro"]);
        builder.OpenComponent<AppHomeCostCalculator>(6);
        builder.AddComponentParameter(7, "HeadingElement", "h3");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A band whose steps are drawn as a picture once the pictures are loaded.</summary>
    private void BuildPictureBand(RenderTreeBuilder builder, int sequence, string id, string title, string intro,
        (string, string?)[] steps, ref Dictionary<string, object?>? parameters)
    {
        // Steps are always rendered, even with the picture present, so their text stays in the
        // document and the prerendered HTML.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ah-band");
        builder.AddAttribute(2, "id", $"ah-{id}");
        builder.AddAttribute(3, "aria-labelledby", $"ah-{id}-title");
        builder.AddAttribute(4, CssScope);
        BuildBandHead(builder, 5, id, title, intro);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", $"ah-picture ah-picture-{id}");
        builder.AddAttribute(8, CssScope);
        // The picture is drawn only once LoadPictures has resolved its type. Until then the band
        // has only the ordered list.
        if (pictureType is not null)
        {
            builder.OpenComponent<DynamicComponent>(9);
            builder.AddComponentParameter(10, "Type", pictureType);
            // Builds the parameters on the first render that has a picture type. The ref write
            // stores them in the caller's field, so later renders reuse the same dictionary.
            builder.AddComponentParameter(11, "Parameters", parameters ??= PictureParameters(id));
            builder.CloseComponent();
        }
        builder.OpenElement(12, "ol");
        // Concatenating null adds nothing, so without a picture the class is "ah-steps " with a
        // trailing space. With a picture it becomes "ah-steps is-behind".
        builder.AddAttribute(13, "class", "ah-steps " + (pictureType is null ? null : "is-behind"));
        builder.AddAttribute(14, CssScope);
        foreach (var (step, text) in steps)
        {
            builder.OpenElement(15, "li");
            builder.AddAttribute(16, CssScope);
            builder.OpenElement(17, "strong");
            builder.AddAttribute(18, CssScope);
            builder.AddContent(19, step);
            builder.CloseElement();
            // A step without text gets only its strong title and no empty span.
            if (text is not null)
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, CssScope);
                builder.AddContent(22, text);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws four full score meters, a badge entry, and a source line with two external links.
    /// </summary>
    private void BuildLanding(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ah-band");
        builder.AddAttribute(2, "id", "ah-landing");
        builder.AddAttribute(3, "aria-labelledby", "ah-landing-title");
        builder.AddAttribute(4, CssScope);
        BuildBandHead(builder, 5, "landing", Localizer["AppHomeALandingPageThatScores100"], Localizer["AppHomeEveryProjectGetsItsOwnLandingPageIn"]);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "ah-scores");
        builder.AddAttribute(8, CssScope);
        foreach (var score in Scores)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "ah-score");
            builder.AddAttribute(11, CssScope);
            builder.OpenComponent<BitProgress>(12);
            builder.AddComponentParameter(13, "Circular", true);
            builder.AddComponentParameter(14, "Meter", true);
            // Every meter shows Value 100 of Max 100, so each renders as complete. The F0 format
            // prints it as "100" with no decimals.
            builder.AddComponentParameter(15, "Value", 100d);
            builder.AddComponentParameter(16, "Max", 100d);
            builder.AddComponentParameter(17, "Color", BitColor.Success);
            builder.AddComponentParameter(18, "Thickness", 6);
            builder.AddComponentParameter(19, "Diameter", 84);
            builder.AddComponentParameter(20, "ShowPercentNumber", true);
            builder.AddComponentParameter(21, "PercentNumberFormat", "{0:F0}");
            // The accessible name is the label followed by " 100", for example "SEO 100" for a
            // label of SEO.
            builder.AddComponentParameter(22, "AriaLabel", score + " 100");
            builder.CloseComponent();
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, CssScope);
            builder.AddContent(25, score);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "ah-score");
        builder.AddAttribute(28, CssScope);
        // The badge entry is built from fixed markup instead of a meter, followed by its localized
        // label.
        builder.AddMarkupContent(29, $"<span class=\"ah-score-badge\" {CssScope}>3/3</span>\n                        ");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, CssScope);
        builder.AddContent(32, Localizer["AppHomeAgenticBrowsing"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The source text is written in muted Body2. Its markup whitespace separates the sentence
        // and the two links, each of which opens in a new tab.
        AddText(builder, 33, BitTypography.Body2, content =>
        {
            content.AddContent(0, Localizer["AppHomeMeasuredWithPageSpeedOnAPhone"].Value);
            content.AddMarkupContent(1, "\n                    ");
            AddLink(content, 2, "https://pagespeed.web.dev/report?url=landingpage.norletec.dev&utm_source=search_console&form_factor=mobile&hl=en",
                Localizer["AppHomeTestItYourself"]);
            content.AddMarkupContent(3, "\n                    ");
            AddLink(content, 4, "https://landingpage.norletec.dev", Localizer["AppHomeSeeTheLandingPages"]);
        }, muted: true, cssClass: "ah-scores-source");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders AppHomeNumbers as a description list with a GitHub link under it. The band has no
    /// id, only its aria label reference.
    /// </summary>
    private void BuildTrust(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ah-band ah-trust");
        builder.AddAttribute(2, "aria-labelledby", "ah-trust-title");
        builder.AddAttribute(3, CssScope);
        BuildBandHead(builder, 4, "trust", Localizer["AppHomeOpenSourceAndTrusted"], Localizer["AppHomeSelvaVexIsBuiltOnNorleTecOpenOn"]);
        builder.OpenElement(5, "dl");
        builder.AddAttribute(6, "class", "ah-numbers");
        builder.AddAttribute(7, CssScope);
        foreach (var (number, label) in AppHomeNumbers.Of(Localizer))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "ah-number");
            builder.AddAttribute(10, CssScope);
            builder.OpenElement(11, "dt");
            builder.AddAttribute(12, CssScope);
            builder.AddContent(13, label);
            builder.CloseElement();
            builder.OpenElement(14, "dd");
            builder.AddAttribute(15, CssScope);
            // The bdi with dir ltr keeps digits and signs in left-to-right order inside
            // right-to-left pages.
            builder.OpenElement(16, "bdi");
            builder.AddAttribute(17, "dir", "ltr");
            builder.AddAttribute(18, CssScope);
            builder.AddContent(19, number);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenComponent<BitLink>(20);
        builder.AddComponentParameter(21, "Href", "https://github.com/drasaren/norletec");
        builder.AddComponentParameter(22, "Target", "_blank");
        builder.AddComponentParameter(23, "Class", "ah-band-link");
        builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(content => content.AddContent(0, Localizer["AppHomeSeeItOnGitHub"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the Customers entries in a carousel that plays by itself, wraps around, and hides next
    /// and previous buttons while keeping a play and pause control.
    /// </summary>
    private void BuildCustomers(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ah-band");
        builder.AddAttribute(2, "aria-labelledby", "ah-customers-title");
        builder.AddAttribute(3, CssScope);
        BuildBandHead(builder, 4, "customers", Localizer["AppHomeBuiltOnNorleTec"]);
        builder.OpenComponent<BitCarousel>(5);
        builder.AddComponentParameter(6, "AutoPlay", true);
        builder.AddComponentParameter(7, "AutoPlayInterval", 4000d);
        builder.AddComponentParameter(8, "InfiniteScrolling", true);
        builder.AddComponentParameter(9, "ShowPlayPause", true);
        builder.AddComponentParameter(10, "HideNextPrev", true);
        builder.AddComponentParameter(11, "Gap", "1rem");
        // One item is visible on the smallest breakpoint, two on small and three from medium up.
        builder.AddComponentParameter(12, "VisibleItemsCountXs", 1);
        builder.AddComponentParameter(13, "VisibleItemsCountSm", 2);
        builder.AddComponentParameter(14, "VisibleItemsCountMd", 3);
        builder.AddComponentParameter(15, "AriaLabel", Localizer["AppHomeProjectsBuiltOnNorleTec"].Value);
        builder.AddComponentParameter(16, "Class", "ah-customers");
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var (name, text, url) in Customers)
            {
                items.OpenComponent<BitCarouselItem>(0);
                // Each item builds its own fragment from the values taken from its tuple, so every
                // item renders its own customer.
                items.AddComponentParameter(1, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenElement(0, "div");
                    item.AddAttribute(1, "class", "ah-customer");
                    item.AddAttribute(2, CssScope);
                    item.OpenElement(3, "span");
                    item.AddAttribute(4, "class", "ah-customer-name");
                    item.AddAttribute(5, CssScope);
                    item.AddContent(6, name);
                    item.CloseElement();
                    AddText(item, 7, BitTypography.Body2, text, muted: true);
                    AddLink(item, 8, url, Localizer["AppHomeVisit"]);
                    item.CloseElement();
                }));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The closing band repeats the Get Started button. Its element is captured into finalBand on
    /// each render that creates it.
    /// </summary>
    private void BuildFinal(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ah-final");
        builder.AddAttribute(2, CssScope);
        builder.AddElementReferenceCapture(3, value => finalBand = value);
        AddText(builder, 4, BitTypography.H3, Localizer["AppHomeStartWithEverythingOwnAllOfIt"], element: "h2");
        AddText(builder, 5, BitTypography.Body1, Localizer["AppHomeAnswerAFewQuestionsPasteOneLineAnd"], muted: true);
        AddGetStarted(builder, 6);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The dock shows its button only when IsCtaShown is true. Otherwise the is-shown class is
    /// missing and the dock is inert.
    /// </summary>
    private void BuildDock(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        // Concatenating null adds nothing, so the hidden dock's class is "ah-dock " with a
        // trailing space.
        builder.AddAttribute(1, "class", "ah-dock " + (IsCtaShown ? "is-shown" : null));
        // A true value emits the inert attribute and false omits it, so the hidden dock's button
        // can be neither focused nor clicked.
        builder.AddAttribute(2, "inert", !IsCtaShown);
        builder.AddAttribute(3, CssScope);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ah-dock-inner");
        builder.AddAttribute(6, CssScope);
        AddGetStarted(builder, 7, "ah-dock-button");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Every band head renders its title as an h2 through AppHomeBandTitle, passing the anchor used
    /// for links into the band. The intro is optional and muted.
    /// </summary>
    private void BuildBandHead(RenderTreeBuilder builder, int sequence, string anchor, string title, string? intro = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "ah-band-head");
        builder.AddAttribute(2, CssScope);
        builder.OpenComponent<AppHomeBandTitle>(3);
        builder.AddComponentParameter(4, "Anchor", anchor);
        builder.AddComponentParameter(5, "Element", "h2");
        builder.AddComponentParameter(6, "Text", title);
        builder.CloseComponent();
        if (intro is not null)
        {
            AddText(builder, 7, BitTypography.Body1, intro, muted: true);
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Used for the hero, the closing band and the dock. Only the dock passes a class, so the other
    /// buttons keep the component's default class.
    /// </summary>
    private void AddGetStarted(RenderTreeBuilder builder, int sequence, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BitButton>(0);
        builder.AddComponentParameter(1, "Href", AppHomePageBase.GetStartedUrl);
        builder.AddComponentParameter(2, "IconName", "Rocket");
        if (cssClass is not null)
        {
            builder.AddComponentParameter(3, "Class", cssClass);
        }
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, Localizer["AppHomeGetStarted"].Value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Every link made here opens in a new tab. It is static because it reads no page state.
    /// </summary>
    private static void AddLink(RenderTreeBuilder builder, int sequence, string href, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BitLink>(0);
        builder.AddComponentParameter(1, "Href", href);
        builder.AddComponentParameter(2, "Target", "_blank");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps plain text in a fragment and delegates to the fragment overload. A null text adds
    /// empty content.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, BitTypography typography, string? text,
        string? element = null, bool muted = false, string? cssClass = null)
    {
        AddText(builder, sequence, typography, content => content.AddContent(0, text), element, muted, cssClass);
    }

    /// <summary>
    /// Parameters left at their defaults are not passed at all, so BitText uses its own defaults.
    /// Muted text maps to the Secondary foreground color, and the fixed sequence numbers stay
    /// stable whether or not an optional parameter is present.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, BitTypography typography, RenderFragment content,
        string? element = null, bool muted = false, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BitText>(0);
        builder.AddComponentParameter(1, "Typography", typography);
        if (element is not null)
        {
            builder.AddComponentParameter(2, "Element", element);
        }
        if (muted)
        {
            builder.AddComponentParameter(3, "Foreground", BitColorKind.Secondary);
        }
        if (cssClass is not null)
        {
            builder.AddComponentParameter(4, "Class", cssClass);
        }
        builder.AddComponentParameter(5, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
