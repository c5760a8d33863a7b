/*
 * Builds the reusable pieces the home-page films are assembled from: arrays of rows, titles,
 * buttons, bubbles, a grid and calendar events, filled with localized text, plus ScanFilm, which
 * turns one findings list into a three-scene sequence. Text is resolved through the single
 * localizer field. Each expression-bodied member creates fresh objects on every read, so callers
 * never share instances. Methods taking a boolean flag return the same list with one row switched
 * to an alternate state, so one definition serves both the before and after scenes. The global
 * static usings let the enum members be named unqualified across the project.
 */
global using static Bit.Fabric.Client.Films.Components.AppHomeDevice;
global using static Bit.Fabric.Client.Films.Components.AppHomeMark;
global using static Bit.Fabric.Client.Films.Components.AppHomePerson;
global using static Bit.Fabric.Client.Films.Components.AppHomePicture;
global using static Bit.Fabric.Client.Films.Components.AppHomeTone;
using Bit.Fabric.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Films.Components;

public sealed partial class AppHomeFilms
{
    /// <summary>
    /// Stores the constructor parameter of the same name so the expression-bodied members below can
    /// resolve strings each time they are read.
    /// </summary>
    private readonly IStringLocalizer<AppStrings> localizer = localizer;

    private IStringLocalizer<AppStrings> Localizer => localizer;

    private string Locations => localizer["AppHomeGermanyNorthAmericaOceania"];

    /// <summary>
    /// Returns three rows. With emailDown only the middle row takes the failure form: ✕,
    /// AppHomeMark.New, AppHomeTone.Bad and At = 0.5. The database and SMS rows never change, and
    /// the default false gives all three rows the ✓ and Good form. The second localizer argument is
    /// formatted into the latency text, e.g. 12 for the database row.
    /// </summary>
    private AppHomeFilmPart[] HealthOf(bool emailDown = false) =>
    [
        new FilmRow("Database", localizer["AppHomeDatabase"], localizer["AppHomeMs", 12], "✓", AppHomeMark.None, AppHomeTone.Good),
        emailDown
            ? new FilmRow("Mail", localizer["AppHomeEmail"], localizer["AppHomeNotAnsweringSince1002"], "✕", AppHomeMark.New, AppHomeTone.Bad) { At = 0.5 }
            : new FilmRow("Mail", localizer["AppHomeEmail"], localizer["AppHomeMs", 40], "✓", AppHomeMark.None, AppHomeTone.Good),
        new FilmRow("Message", "SMS", localizer["AppHomeMs", 85], "✓", AppHomeMark.None, AppHomeTone.Good)
    ];

    /// <summary>
    /// Same switch pattern: dmarcMissing replaces only the DMARC row and keeps its Shield icon, so
    /// the swap lands on the same row.
    /// </summary>
    private AppHomeFilmPart[] EmailDeliveryOf(bool dmarcMissing = false) =>
    [
        new FilmRow("Mail", "SPF", localizer["AppHomeWhoMaySendEmailAsYourappCom"], "✓", AppHomeMark.None, AppHomeTone.Good),
        dmarcMissing
            ? new FilmRow("Shield", "DMARC", localizer["AppHomeMissingFromYourappComSDNS"], "✕", AppHomeMark.New, AppHomeTone.Bad) { At = 0.5 }
            : new FilmRow("Shield", "DMARC", localizer["AppHomeWhatInboxesDoWithAFake"], "✓", AppHomeMark.None, AppHomeTone.Good)
    ];

    /// <summary>
    /// With blogDown only the middle blog row changes, to the 503 text; the landing page and docs
    /// rows are fixed.
    /// </summary>
    private AppHomeFilmPart[] WebsitesOf(bool blogDown = false) =>
    [
        new FilmRow("Website", "www.yourapp.com", localizer["AppHomeLandingPage"], "✓", AppHomeMark.None, AppHomeTone.Good),
        blogDown
            ? new FilmRow("Blog", "blog.yourapp.com", "503 Service Unavailable", "✕", AppHomeMark.New, AppHomeTone.Bad) { At = 0.5 }
            : new FilmRow("Blog", "blog.yourapp.com", "WordPress", "✓", AppHomeMark.None, AppHomeTone.Good),
        new FilmRow("Documentation", "docs.yourapp.com", localizer["AppHomeDocs"], "✓", AppHomeMark.None, AppHomeTone.Good)
    ];

    /// <summary>
    /// The failing mail row uses At = 0.4 instead of 0.5 and carries a since-text, while the
    /// healthy variant passes null there, as the other two rows do.
    /// </summary>
    private AppHomeFilmPart[] StatusOf(bool emailDown = false) =>
    [
        emailDown
            ? new FilmRow("Mail", localizer["AppHomeSignInWithEmail"], localizer["AppHomeSince1003"], localizer["AppHomePartialOutage"], AppHomeMark.New, AppHomeTone.Bad) { At = 0.4 }
            : new FilmRow("Mail", localizer["AppHomeSignInWithEmail"], null, localizer["AppHomeWorking"], AppHomeMark.None, AppHomeTone.Good),
        new FilmRow("ShoppingCart", localizer["NewProjectSampleOrders"], null, localizer["AppHomeWorking"], AppHomeMark.None, AppHomeTone.Good),
        new FilmRow("Ringer", localizer["ThemeToggle"], null, localizer["AppHomeWorking"], AppHomeMark.None, AppHomeTone.Good)
    ];

    /// <summary>
    /// Produces exactly three scenes from one findings list: a browser scan with the before score,
    /// an editor scene that opens with the ask bubble and marks every finding done, and a second
    /// scan with the after score at the same Url. In the first scene finding 0 is urgent and Bad,
    /// the rest important and Neutral, at At = 0.5 + i × 0.3. Editor rows use 0.6 + i × 0.4 and the
    /// tests row takes the next step, so two findings give 0.6, 1.0 and 1.4. An empty array leaves
    /// only the score, bubble and tests row.
    /// </summary>
    private AppHomeFilmScene[] ScanFilm(string score, int before, int after, string scans, (string, string)[] findings, string ask) =>
    [
        new AppHomeFilmScene(scans,
        [
            new FilmScore(before, score),
            .. findings.Select((finding, i) => new FilmRow(finding.Item1, finding.Item2, null,
                i == 0 ? localizer["AppHomeUrgent"] : localizer["AppHomeImportant"],
                AppHomeMark.None,
                i == 0 ? AppHomeTone.Bad : AppHomeTone.Neutral) { At = 0.5 + i * 0.3 })
        ], AppHomeDevice.Browser) { Url = "scanner.example/yourapp" },
        new AppHomeFilmScene(localizer["AppHomeEachFindingComesWithAFixYourAI"],
        [
            new FilmBubble(ask, true),
            .. findings.Select((finding, i) => new FilmRow(finding.Item1, finding.Item2, null, "✓", AppHomeMark.None, AppHomeTone.Good) { At = 0.6 + i * 0.4 }),
            new FilmRow("TestBeaker", localizer["AppHomeBuildAndTests"], null, "✓", AppHomeMark.None, AppHomeTone.Good) { At = 0.6 + findings.Length * 0.4 }
        ], AppHomeDevice.Editor),
        new AppHomeFilmScene(localizer["AppHomeAndTheNextScanShowsIt"],
        [
            new FilmScore(after, score),
            .. findings.Select((finding, i) => new FilmRow(finding.Item1, finding.Item2, null, localizer["AppHomeFixed"], AppHomeMark.None, AppHomeTone.Good) { At = 0.5 + i * 0.2 })
        ], AppHomeDevice.Browser) { Url = "scanner.example/yourapp" }
    ];

    /// <summary>
    /// Every read builds a new array; the order number is formatted into the localized label.
    /// </summary>
    private AppHomeFilmPart[] Orders =>
    [
        new FilmRow("ShoppingCart", localizer["AppHomeOrder2", 1042], localizer["AppHomeEmma2Mugs"], "$48", AppHomeMark.None, AppHomeTone.Neutral),
        new FilmRow("ShoppingCart", localizer["AppHomeOrder2", 1043], localizer["AppHomeNoahATeapot"], "$35", AppHomeMark.None, AppHomeTone.Neutral)
    ];

    /// <summary>
    /// Each of the three rows supplies one cell per header, four in all, and the footer string is
    /// formatted with 1, 3 and 128.
    /// </summary>
    private FilmGrid OrdersGrid => new FilmGrid(
        [localizer["AppHomeOrder"], localizer["AppHomeCustomer"], localizer["AppHomeTotal"], localizer["AppHomeStatus"]],
        [
            ["1044", "Sara", "$26", localizer["AppHomeNew"]],
            ["1043", "Noah", "$35", localizer["AppHomePaid"]],
            ["1042", "Emma", "$48", localizer["AppHomeShipped"]]
        ],
        localizer["AppHomeOf", 1, 3, 128],
        0);

    private AppHomeFilmPart[] Cart =>
    [
        new FilmRow("ShoppingCart", localizer["AppHomeBlueMug"], "× 2", "$48", AppHomeMark.None, AppHomeTone.Neutral)
    ];

    private AppHomeFilmPart[] ShopHome =>
    [
        new FilmTitle(localizer["AppHomeHandmadeMugsMadeToOrder"]),
        new FilmText(localizer["AppHomeMadeByHandInSmallBatchesAndShippedIn"]),
        new FilmButton(localizer["AppHomeShopNow"], null, AppHomeTone.Accent, false)
    ];

    private AppHomeFilmPart[] ProductPage =>
    [
        new FilmPicture(AppHomePicture.Photo, null),
        new FilmTitle(localizer["AppHomeBlueMug"]),
        new FilmText(localizer["AppHomeHandmade350Ml", "$24"])
    ];

    /// <summary>
    /// Without lucasGone, Lucas's row shows the delete action and carries Tap = 1.4. With it, the
    /// same row reads as deleted, marked AppHomeMark.Used, with no Tap. Emma's and Noah's rows
    /// never change, and each row carries its AppHomePerson.
    /// </summary>
    private AppHomeFilmPart[] UsersList(bool lucasGone = false) =>
    [
        new FilmTitle(localizer["AppHomeUsers"]),
        new FilmRow("Contact", "Emma", localizer["AppHomeAdmin"], localizer["AppHomeYou"], AppHomeMark.None, AppHomeTone.Neutral) { Person = AppHomePerson.Emma },
        lucasGone
            ? new FilmRow("Contact", "Lucas", localizer["CalendarResourceColumnHeader"], localizer["AppHomeDeleted"], AppHomeMark.Used, AppHomeTone.Bad) { Person = AppHomePerson.Lucas }
            : new FilmRow("Contact", "Lucas", localizer["CalendarResourceColumnHeader"], localizer["AssistantDelete"], AppHomeMark.None, AppHomeTone.Bad) { Person = AppHomePerson.Lucas, Tap = 1.4 },
        new FilmRow("Contact", "Noah", localizer["CalendarResourceColumnHeader"], localizer["AssistantDelete"], AppHomeMark.None, AppHomeTone.Bad) { Person = AppHomePerson.Noah }
    ];

    private AppHomeFilmPart[] SaraTasks =>
    [
        new FilmRow("Task", localizer["AppHomeShipTheSpringMenu"], null, localizer["AssistantToday"], AppHomeMark.None, AppHomeTone.Neutral),
        new FilmRow("Task", localizer["AppHomeCallTheRoaster"], null, localizer["AppHomeFri"], AppHomeMark.None, AppHomeTone.Neutral)
    ];

    private AppHomeFilmPart[] MemberMenu =>
    [
        new FilmRow("Home", localizer["AppHomeHome"], null, null, AppHomeMark.None, AppHomeTone.Neutral),
        new FilmRow("ShoppingCart", localizer["NewProjectSampleOrders"], null, null, AppHomeMark.None, AppHomeTone.Neutral)
    ];

    /// <summary>
    /// Each bubble property builds a new FilmBubble with true as its second argument, the same
    /// value ScanFilm gives its ask bubble.
    /// </summary>
    private FilmBubble AskForMugs => new FilmBubble(localizer["AppHomeOrderMeTwoBlueMugsOnYourappCom"], true);

    private FilmBubble HowToInstall => new FilmBubble(localizer["AppHomeHowDoIInstallTheApp"], true);

    private FilmBubble ChargedTwice => new FilmBubble(localizer["AppHomeIWasChargedTwiceForMyOrder"], true);

    private FilmBubble ChangeOrder => new FilmBubble(localizer["AppHomeChangeTheMugInMyLastOrderToTheBlue"], true);

    private FilmBubble WhereSMyOrder => new FilmBubble(localizer["AppHomeWhereSMyOrder"], true);

    private FilmBubble ClearAppData => new FilmBubble(localizer["AppHomeClearTheAppSDataOnThisDevice"], true);

    /// <summary>
    /// Builds the approval card: a warning row plus approve and decline buttons, all sharing the
    /// given At. The row is marked New only when at is positive, so ClearAppDataCard(0) leaves it
    /// unmarked and ClearAppDataCard(1.2) marks it. The detail line joins two localized strings
    /// with a middle dot. Only the approve button receives tap; decline always gets null and true
    /// as its final flag.
    /// </summary>
    private AppHomeFilmPart[] ClearAppDataCard(double at, double? tap = null) =>
    [
        new FilmRow("Warning", localizer["AiChatApprovalClearAppFilesTitle"],
            $"{localizer["AiChatApprovalClearAppFilesSignOut"]} · {localizer["AiChatApprovalClearAppFilesRestart"]}",
            null,
            at > 0 ? AppHomeMark.New : AppHomeMark.None,
            AppHomeTone.Neutral) { At = at },
        new FilmButton(localizer["AiChatApprovalClearAppFilesApprove"], tap, AppHomeTone.Accent, false) { At = at },
        new FilmButton(localizer["AiChatApprovalClearAppFilesDecline"], null, AppHomeTone.Accent, true) { At = at }
    ];

    /// <summary>
    /// The labels run in step order from products through cart and sign-in to checkout.
    /// </summary>
    private string[] CheckoutFlow =>
    [
        localizer["AppHomeProducts"],
        localizer["AppHomeCart"],
        localizer["AppHomeSignIn"],
        localizer["NewProjectFilmCheckout"]
    ];

    private FilmRow English => new FilmRow("LocaleLanguage", "English", null, "100%", AppHomeMark.None, AppHomeTone.Good);

    /// <summary>
    /// Product names stay literal; only the final entry is localized.
    /// </summary>
    private string[] Agents =>
    [
        "Copilot", "Codex", "Claude", "Gemini", "Antigravity", "Cursor", localizer["AppHomeALocalModel"]
    ];

    private string[] States =>
    [
        localizer["AppHomeReady"],
        localizer["DataLoading"],
        localizer["DataEmpty"],
        localizer["AppHomeFailed"]
    ];

    /// <summary>
    /// Static because it needs no localizer; the tool names are not localized.
    /// </summary>
    private static string[] EditorTools => ["Crop", "Rotate", "Brush"];

    private AppHomeFilmPart[] SignUpPage =>
    [
        new FilmTitle(localizer["AppHomeCreateYourAccount"]),
        new FilmField("sara@example.com", localizer["AppHomeEmail"], false),
        new FilmButton(localizer["AppHomeCreateMyAccount"], null, AppHomeTone.Accent, false)
    ];

    private FilmEvent[] CalendarEvents =>
    [
        new FilmEvent(6, localizer["RoleDemo"], AppHomeTone.Accent),
        new FilmEvent(9, localizer["AppHomeCall"], AppHomeTone.Neutral),
        new FilmEvent(14, localizer["AppHomeLaunch"], AppHomeTone.Good),
        new FilmEvent(17, localizer["AppHomeLunch"], AppHomeTone.Neutral),
        new FilmEvent(22, localizer["ReviewTab"], AppHomeTone.Accent),
        new FilmEvent(27, localizer["AppHomeTrip"], AppHomeTone.Neutral)
    ];

    /// <summary>
    /// Reads CalendarEvents, so each calendar gets its own freshly built event array.
    /// </summary>
    private FilmCalendar DraggedCalendar => new FilmCalendar(localizer["AppHomeNovember"], CalendarEvents, 2, 16, 1.2);

    /// <summary>
    /// The caller's price string becomes the field's value, e.g. MugPrice("$24").
    /// </summary>
    private AppHomeFilmPart[] MugPrice(string price) =>
    [
        new FilmTitle(localizer["AppHomeBlueMug"]),
        new FilmField(price, localizer["AppHomePrice"], false)
    ];

    private AppHomeFilmPart[] OrderHere =>
    [
        new FilmTitle(localizer["AppHomeWelcome"]),
        new FilmText(localizer["AppHomeOrderHereAndPickItUpAtTheCounter"]),
        new FilmButton(localizer["AppHomeStartYourOrder"], null, AppHomeTone.Accent, false)
    ];

    /// <summary>
    /// Unlike ShopHome, the title and text come from the caller as given; only the button label is
    /// localized.
    /// </summary>
    private AppHomeFilmPart[] BrandPage(string name, string text) =>
    [
        new FilmTitle(name),
        new FilmText(text),
        new FilmButton(localizer["AppHomeShopNow"], null, AppHomeTone.Accent, false)
    ];

    /// <summary>
    /// The two bubbles pass true, then false, as their second flag and are staggered at At 0.5 and
    /// 1.3.
    /// </summary>
    private AppHomeFilmPart[] GiftCards =>
    [
        new FilmBubble(localizer["AppHomeAddAPageForGiftCards"], true) { At = 0.5 },
        new FilmBubble(localizer["AppHomeOnItHereSThePlanFirst"], false) { At = 1.3 }
    ];
}
