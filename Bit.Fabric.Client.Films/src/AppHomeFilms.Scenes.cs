/*
 * Maps a feature id to the ordered scenes of its demo film and builds a fresh array of them on
 * every call. Each scene pairs a localized caption with an ordered list of film elements and a
 * device frame such as Phone, Browser, Laptop, Tablet, Desktop, Kiosk or Editor. Initializers such
 * as Url, Person, Label, Milliseconds, Rtl and Restyled set optional details, and many elements
 * carry an At value. Several arms reuse shared members of the class, such as Orders, ProductPage,
 * UsersList, HealthOf or ScanFilm, so editing one of those changes every film that uses it. An id
 * with no arm throws ArgumentOutOfRangeException, with the id as the actual value.
 */
using System;
using System.Linq;
using static Bit.Fabric.Client.Films.Components.AppHomeDevice;
using static Bit.Fabric.Client.Films.Components.AppHomePicture;
using static Bit.Fabric.Client.Films.Components.AppHomeTone;
using static Bit.Fabric.Client.Films.Components.AppHomeMark;
using static Bit.Fabric.Client.Films.Components.AppHomePerson;

namespace Bit.Fabric.Client.Films.Components;

/// <summary>
/// The films that show what each feature does, one per feature id.
/// </summary>
public sealed partial class AppHomeFilms
{
    /// <summary>The scenes of one feature, in order; throws for an unknown id.</summary>
    public AppHomeFilmScene[] Of(string id) => id switch
    {
        "website" =>
        [
            new(Localizer["AppHomeSearchEnginesReadEveryPageOfYour"],
                [
                    new FilmField(Localizer["AppHomeHandmadeCoffeeMugs"], null, true),
                    new FilmRow("Globe", Localizer["AppHomeHandmadeMugsMadeToOrder"], "yourapp.com", null, New, Neutral) { At = 2.2 },
                    new FilmRow("Globe", Localizer["AppHomeAnotherShop"], "example.com", null, None, Neutral) { At = 2.4 }
                ], Browser) { Url = "google.com" },
            new(Localizer["AppHomeAndItOpensAtOnceEvenOnASlowPhone"], ShopHome.ToArray(), Phone) { Url = "yourapp.com" }
        ],

        "admin-panel" =>
        [
            new(Localizer["AppHomeTheBackOfficeForYouAndYourTeamThe"],
                [
                    new FilmTitle(Localizer["AppDashboardTitle"]), new FilmStat("128", Localizer["AppHomeOrdersThisWeek"]),
                    new FilmBars(40, 55, 35, 70, 60, 85, 75)
                ], Browser) { Url = "yourapp.com/admin" },
            new(Localizer["AppHomeEveryOrderInADataGridToSearchSortAnd"],
                [new FilmTitle(Localizer["NewProjectSampleOrders"]), OrdersGrid], Browser)
                { Url = "yourapp.com/admin/orders" },
            new(Localizer["AppHomeTheUsersAndWhatEachOfThemMayDo"],
                [
                    new FilmTitle(Localizer["AppHomeUsers"]),
                    new FilmRow("Contact", "Emma", "emma@yourapp.com", Localizer["AppHomeAdmin"], None, Neutral) { Person = Emma },
                    new FilmRow("Contact", "Lucas", "lucas@yourapp.com", Localizer["CalendarResourceColumnHeader"],
                        None, Neutral) { Person = Lucas },
                    new FilmRow("Contact", "Sara", "sara@example.com", Localizer["AppHomeCustomer"],
                        None, Neutral) { Person = Sara }
                ], Browser) { Url = "yourapp.com/admin/users" },
            new(Localizer["AppHomeAndTheSettingsInTheSameProjectAsYour"],
                [
                    new FilmTitle(Localizer["SettingsTitle"]),
                    new FilmRow("ShoppingCart", Localizer["AppHomeFreeShipping"], null, Localizer["AppHomeOver", "$50"], None, Neutral),
                    new FilmRow("Mail", Localizer["AppHomeOrderEmails"], null,
                        Localizer["ThemeStateOn"], None, Good)
                ], Browser) { Url = "yourapp.com/admin/settings" }
        ],

        "tenants" =>
        [
            new(Localizer["AppHomeYourOneAppServesManyCompaniesEmma"],
                [
                    new FilmStep("Acme Coffee"),
                    new FilmTitle(Localizer["NewProjectSampleOrders"]),
                    new FilmRow("ShoppingCart", Localizer["AppHomeOrder2", 1042], Localizer["AppHomeEspressoBeans"], "$48", None, Neutral),
                    new FilmRow("ShoppingCart", Localizer["AppHomeOrder2", 1043], Localizer["AssistantStockOatMilk"], "$12", None, Neutral)
                ], Laptop) { Url = "yourapp.com", Person = Emma },
            new(Localizer["AppHomeLucasWorksAtBloomFlowersAndSeesOnly"],
                [
                    new FilmStep("Bloom Flowers"),
                    new FilmTitle(Localizer["NewProjectSampleOrders"]),
                    new FilmRow("ShoppingCart", Localizer["AppHomeOrder2", 77], Localizer["AppHomeSpringBouquet"], "$30", None, Neutral),
                    new FilmRow("ShoppingCart", Localizer["AppHomeOrder2", 78], Localizer["AppHomeRedRoses"], "$45", None, Neutral)
                ], Laptop) { Url = "yourapp.com", Person = Lucas },
            new(Localizer["AppHomeAndSaraWhoWorksForBothPicksThe"],
                [new FilmAppBar(Localizer["NewProjectSampleOrders"], Sara), new FilmTitle(Localizer["AppHomeSwitchCompany"]),
                    new FilmChoice("Acme Coffee", null, Picked), new FilmChoice("Bloom Flowers", null, None, 1.4)],
                Laptop) { Url = "yourapp.com", Person = Sara },
            new(Localizer["AppHomeItSGDPRFriendlyTooUsersCanTakeTheir"],
                [
                    new FilmTitle(Localizer["AppHomeYourData"]),
                    new FilmButton(Localizer["AppHomeDownloadMyData"], 1.4, Accent, true),
                    new FilmButton(Localizer["AppHomeDeleteMyAccount"], Tone: Accent)
                ], Laptop) { Url = "yourapp.com", Person = Sara }
        ],

        "gdpr" =>
        [
            new(Localizer["AppHomeEachUserPicksWhatTheyAllow"],
                [
                    new FilmTitle(Localizer["AppHomeYourPrivacyChoices"]),
                    new FilmRow("BarChartVerticalFill", Localizer["AppHomeUsageStatistics"], null, Localizer["ThemeStateOn"], None, Good),
                    new FilmRow("Money", Localizer["AppHomePersonalizedAds"], null, Localizer["ThemeStateOff"],
                        New) { At = 1.0 }
                ], Phone) { Person = Sara },
            new(Localizer["AppHomeDownloadsEverythingTheAppKeepsAbout"],
                [
                    new FilmTitle(Localizer["AppHomeDownloadYourData"]),
                    new FilmButton(Localizer["AppHomeDownloadMyData"], 1.0, Accent),
                    new FilmRow("Download", "your-data.zip", Localizer["AppHomeProfileOrdersAndFiles"],
                        null, New) { At = 1.6 }
                ], Phone) { Person = Sara },
            new(Localizer["AppHomeAndDeletesTheirAccountWithAllItHeld"],
                [
                    new FilmTitle(Localizer["AppHomeAccount"]),
                    new FilmButton(Localizer["AppHomeDeleteMyAccount"], 1.0, Bad, true),
                    new FilmNote(Localizer["AppHomeYourAccountAndItsDataAreDeleted"], Good) { At = 1.8 }
                ], Phone) { Person = Sara }
        ],

        "offline" =>
        [
            new(Localizer["AppHomeNoConnectionTheAppKeepsWorkingAnd"],
                [
                    new FilmNote(Localizer["AppHomeOffline"], Bad),
                    new FilmTitle(Localizer["ThemeNotes"]),
                    new FilmRow("Edit", Localizer["AppHomeOrderMoreBoxes"], null, Localizer["AppHomeSavedHere"],
                        New) { At = 1.0 },
                    new FilmRow("Edit", Localizer["AppHomeCallTheSupplier"], null, Localizer["AppHomeSavedHere"], None, Neutral)
                ], Phone),
            new(Localizer["AppHomeAndWhenItSBackEverythingSyncsBy"],
                [
                    new FilmNote(Localizer["AppHomeBackOnline"], Good),
                    new FilmTitle(Localizer["ThemeNotes"]),
                    new FilmRow("Edit", Localizer["AppHomeOrderMoreBoxes"], null, Localizer["AppHomeSynced"], New, Good)
                        { At = 0.8 },
                    new FilmRow("Edit", Localizer["AppHomeCallTheSupplier"], null, Localizer["AppHomeSynced"], New, Good)
                        { At = 1.1 }
                ], Phone)
        ],

        "force-update" =>
        [
            new(Localizer["AppHomeWhenAnOldVersionHasToGoEveryoneStill"],
                [
                    new FilmTitle(Localizer["NewProjectSampleOrders"]), ..Orders,
                    new FilmSheet(Localizer["AppHomeTimeForAnUpdateThisOneIsRequiredTo"], Localizer["AppHomeUpdate"], 2.0) { At = 0.8 }
                ], Phone) { Label = Localizer["AppHomeVersion", "2.3"] },
            new(Localizer["AppHomeATapAndTheyReOnTheNewOne"],
                [
                    new FilmNote(Localizer["AppHomeVersion", "2.4"], Good),
                    new FilmTitle(Localizer["NewProjectSampleOrders"]), ..Orders
                ], Phone) { Label = Localizer["AppHomeVersion", "2.4"] },
            new(Localizer["AppHomeAndOnTheWebAndOnWindowsTheAppUpdates"],
                [
                    new FilmNote(Localizer["AppHomeUpdatedToVersion", "2.4"], Good) { At = 0.5 },
                    new FilmTitle(Localizer["NewProjectSampleOrders"]), ..Orders
                ], Browser) { Url = "yourapp.com" }
        ],

        "social" =>
        [
            new(Localizer["AppHomeUsersSignInWithAnAccountTheyAlready"],
                [
                    new FilmTitle(Localizer["AppHomeSignIn"]),
                    new FilmButton(Localizer["AppHomeContinueWithGoogle"], 1.4, Accent, true),
                    new FilmButton(Localizer["AppHomeContinueWithApple"], Tone: Accent),
                    new FilmButton(Localizer["AppHomeContinueWithMicrosoft"], Tone: Accent)
                ], Phone),
            new(Localizer["AppHomePickItWithOneTap"],
                [
                    new FilmTitle(Localizer["AppHomeChooseAnAccount"]),
                    new FilmRow("Contact", "Sara", "sara@gmail.com", null, None, Neutral)
                        { Person = Sara, Tap = 1.2 },
                    new FilmRow("AddFriend", Localizer["AppHomeUseAnotherAccount"], null, null, None, Neutral)
                ], Phone) { Url = "accounts.google.com" },
            new(Localizer["AppHomeAndTheyReInNoPasswordNoFormNoEmailTo"],
                [new FilmDone(Localizer["AppHomeWelcomeSara"], Good, Localizer["AppHomeNoExtraSteps"])], Phone),
            new(Localizer["AppHomeGoogleAppleMicrosoftGitHubXFacebook"],
                [new FilmLogos(Localizer["AppHomeAndManyMoreReadyToSwitchOn"])], Phone)
        ],

        "two-step" =>
        [
            new(Localizer["AppHomeYouSignInWithYourPhoneNumber"],
                [
                    new FilmTitle(Localizer["AppHomeSignIn"]),
                    new FilmField("+31 6 1234 5678"),
                    new FilmButton(Localizer["AppHomeSendCode"], 1.2)
                ], Phone) { Milliseconds = 2600 },
            new(Localizer["AppHomeTheCodeArrivesBySMSAndThePhoneOffers"],
                [
                    new FilmStep(Localizer["AppHomeStep1Of2"]),
                    new FilmTitle(Localizer["AppHomeEnterTheCodeWeSent"]),
                    new FilmCode("482913"),
                    new FilmBanner(Localizer["AppHomeMessages"], Localizer["AppHomeYourCodeIs", "482913"]) { At = 0.4 },
                    new FilmSheet(Localizer["AppHomeLetTheAppReadThisOneCode"], Localizer["AssistantApprove"], 2.3)
                        { At = 1.1 }
                ], Phone) { Milliseconds = 3400 },
            new(Localizer["AppHomeOneTapAndTheCodeIsInNothingToCopy"],
                [
                    new FilmStep(Localizer["AppHomeStep1Of2"]),
                    new FilmTitle(Localizer["AppHomeEnterTheCodeWeSent"]),
                    new FilmCode("482913", Fill: true),
                    new FilmNote(Localizer["AppHomeFilledInByItself"], Good) { At = 1.0 }
                ], Phone) { Milliseconds = 2600 },
            new(Localizer["AppHomeTheSecondStepMustBeAnotherWaySMSWas"],
                [
                    new FilmStep(Localizer["AppHomeStep2Of2"]),
                    new FilmTitle(Localizer["AppHomeOneMoreWayToProveItSYou"]),
                    new FilmChoice(Localizer["AppHomeTextMessage"], Localizer["AppHomeUsedInStep1"], Used),
                    new FilmChoice(Localizer["AppHomeAuthenticatorApp"], null, Picked, 1.6),
                    new FilmChoice(Localizer["AppHomeEmail"])
                ], Phone) { Milliseconds = 3800 },
            new(Localizer["AppHomeTheCodeFromAnAuthenticatorAppProves"],
                [
                    new FilmStep(Localizer["AppHomeStep2Of2"]), new FilmTitle(Localizer["AppHomeEnterTheCodeFromYourApp"]),
                    new FilmCode("731904", Fill: true)
                ], Phone) { Milliseconds = 2600 },
            new(Localizer["AppHomeSignedInWithTwoDifferentProofs"],
                [new FilmDone(Localizer["AppHomeYouReSignedIn"], Good)], Phone) { Milliseconds = 3000 }
        ],

        "magic" =>
        [
            new(Localizer["AppHomeNoPasswordToRememberTheAppEmailsYouA"],
                [
                    new FilmTitle(Localizer["AppHomeSignIn"]),
                    new FilmField("sara@example.com", Localizer["AppHomeEmail"]),
                    new FilmButton(Localizer["AppHomeEmailMeALink"], 1.2)
                ], Phone),
            new(Localizer["AppHomeTheSameEmailHasA6DigitCode"],
                [
                    new FilmTitle(Localizer["AppHomeTapToSignInToYourApp"]),
                    new FilmButton(Localizer["AppHomeSignIn"], 2.4),
                    new FilmText(Localizer["AppHomeOrEnterThisCode"]) { At = 0.6 },
                    new FilmCode("530172", Fill: true) { At = 0.8 }
                ], Phone) { Url = "mail.example.com" },
            new(Localizer["AppHomeOneTapOnTheLinkOrTheCodeAndYouReIn"],
                [new FilmDone(Localizer["AppHomeYouReSignedIn"], Good)], Phone)
        ],

        "quick-sign-in" =>
        [
            new(Localizer["AppHomeSaraIsChattingWithYourAppSAIAssistant"],
                [
                    new FilmBubble(Localizer["AppHomeDoYouHaveTheBlueMugInStock"], true),
                    new FilmBubble(Localizer["AppHomeYes4LargeOnesAreLeft"], false) { At = 0.9 },
                    new FilmBubble(Localizer["AppHomePutOneAsideForMe"], true) { At = 1.8 }
                ], Phone) { Person = Sara },
            new(Localizer["AppHomeAtHerThirdMessageItAsksHerToSignIn"],
                [
                    new FilmBubble(Localizer["AppHomeDoYouHaveTheBlueMugInStock"], true),
                    new FilmBubble(Localizer["AppHomeYes4LargeOnesAreLeft"], false),
                    new FilmBubble(Localizer["AppHomePutOneAsideForMe"], true),
                    new FilmBubble(Localizer["AppHomeSignInAndIllPutItAsideForYou"], false) { At = 0.4 },
                    new FilmDialog(Localizer["AppHomeSignInToContinue"], new FilmField("sara@example.com",
                        Localizer["AppHomeEmail"]), new FilmButton(Localizer["AppHomeSignIn"], 2.6)) { At = 1.2 }
                ], Phone) { Person = Sara },
            new(Localizer["AppHomeAndTheChatGoesOnWhereItWas"],
                [
                    new FilmBubble(Localizer["AppHomePutOneAsideForMe"], true),
                    new FilmNote(Localizer["AppHomeSignedInNothingLost"], Good) { At = 0.3 },
                    new FilmBubble(Localizer["AppHomeDoneSaraALargeBlueMugIsYoursUntil"], false) { At = 1.0 }
                ], Phone) { Person = Sara }
        ],

        "return-url" =>
        [
            new(Localizer["AppHomeSaraLikesAMugOnHerPhoneAndHasToSign"],
                [..ProductPage, new FilmButton(Localizer["AppHomeAddToCart"], 1.2)], Phone) { Person = Sara },
            new(Localizer["AppHomeSoSheAsksForALinkByEmail"],
                [
                    new FilmTitle(Localizer["AppHomeSignIn"]),
                    new FilmField("sara@example.com", Localizer["AppHomeEmail"]),
                    new FilmButton(Localizer["AppHomeEmailMeALink"], 1.2)
                ], Phone) { Person = Sara },
            new(Localizer["AppHomeOpensTheEmailOnHerComputer"],
                [
                    new FilmTitle(Localizer["AppHomeInbox"]),
                    new FilmRow("Mail", Localizer["AppHomeYourApp"], Localizer["AppHomeTapToSignInToYourApp"],
                        null, New),
                    new FilmButton(Localizer["AppHomeSignIn"], 1.4)
                ], Laptop) { Url = "mail.example.com", Person = Sara },
            new(Localizer["AppHomeAndLandsOnThatSameMugSignedIn"],
                [new FilmNote(Localizer["AppHomeSignedIn"], Good) { At = 0.4 }, ..ProductPage], Laptop)
            {
                // The closing return-url scene moves Sara from the Phone frame to a Laptop frame.
                // Its Url is a product path, and its elements spread the same ProductPage list
                // that the first return-url scene showed. The signed-in note comes before that
                // spread in the element list. Person stays Sara, as in the other three return-url
                // scenes.
                Url = "yourapp.com/products/blue-mug", Person = Sara
            }
        ],

        "face-id" =>
        [
            new(Localizer["AppHomeSignInWithoutAPassword"],
                [new FilmTitle(Localizer["AppHomeWelcomeBack"]), new FilmButton(Localizer["AppHomeSignInWithFaceID"], 1.2)],
                Phone),
            new(Localizer["AppHomeThePhoneLooksAtYourFace"],
                [
                    new FilmTitle(Localizer["AppHomeFaceID"]), new FilmPicture(Face),
                    new FilmText(Localizer["AppHomeHoldThePhoneInFrontOfYou"])
                ], Phone),
            new(Localizer["AppHomeAndYouReIn"], [new FilmDone(Localizer["AppHomeYouReSignedIn"], Good)], Phone)
        ],

        "fingerprint" =>
        [
            new(Localizer["AppHomeSignInWithoutAPassword"],
                [
                    new FilmTitle(Localizer["AppHomeWelcomeBack"]),
                    new FilmButton(Localizer["AppHomeSignInWithYourFingerprint"], 1.2)
                ], Phone),
            new(Localizer["AppHomeYouTouchTheSensor"],
                [
                    new FilmTitle(Localizer["AppHomeFingerprint"]), new FilmPicture(Fingerprint),
                    new FilmText(Localizer["AppHomeTouchTheSensorWithYourFinger"])
                ], Phone),
            new(Localizer["AppHomeAndYouReIn"], [new FilmDone(Localizer["AppHomeYouReSignedIn"], Good)], Phone)
        ],

        "elevated" =>
        [
            new(Localizer["AppHomeDeletingAUserIsSensitive"],
                [..UsersList(), new FilmNote(Localizer["AppHomeSignedIn2HoursAgo"])], Browser)
            { Url = "yourapp.com/admin/users" },
            new(Localizer["AppHomeSoFirstTheAppAsksYouToProveItSYou"],
                [
                    ..UsersList(),
                    new FilmDialog(Localizer["AppHomeIsItReallyYou"], new FilmText(Localizer["AppHomeEnterTheCodeWeSentBeforeYouDelete"]),
                        new FilmCode("519204", Fill: true) { At = 1.1 },
                        new FilmButton(Localizer["AppHomeConfirm"], 2.7)) { At = 0.3 }
                ], Browser) { Url = "yourapp.com/admin/users" },
            new(Localizer["AppHomeThenLucasIsDeletedAndForAFewMinutes"],
                [
                    ..UsersList(true),
                    new FilmNote(Localizer["AppHomeLucasWasDeleted"], Good) { At = 0.3 },
                    new FilmNote(Localizer["AppHomeUnlockedFor500"], Neutral) { At = 0.8 }
                ], Browser) { Url = "yourapp.com/admin/users" }
        ],

        "privileged" =>
        [
            new(Localizer["AppHomeSaySaraSPlanAllowsTwoDevicesAtOnce"],
                [
                    new FilmTitle(Localizer["AppHomeSignedInOn"]),
                    new FilmRow("CellPhone", Localizer["AppHomePhone"], Localizer["AppHomeThisDevice"], null, New),
                    new FilmNote(Localizer["AppHomeOfDevices", 1, 2])
                ], Phone)
                { Person = Sara, Label = Localizer["AppHomePhone"], Milliseconds = 5200 },
            new(Localizer["AppHomeThenOnHerLaptopTwoOfTwo"],
                [
                    new FilmTitle(Localizer["AppHomeSignedInOn"]),
                    new FilmRow("CellPhone", Localizer["AppHomePhone"]),
                    new FilmRow("ThisPC", Localizer["AppHomeLaptop"], Localizer["AppHomeThisDevice"], null, New),
                    new FilmNote(Localizer["AppHomeOfDevices", 2, 2])
                ], Laptop) { Person = Sara },
            new(Localizer["AppHomeAndHerTabletHitsTheWallTwoIsTheLimit"],
                [
                    new FilmDone(Localizer["AppHomeTooManyDevices"], Bad, Localizer["AppHomeYourPlanAllowsAtOnce", 2]),
                    new FilmRow("CellPhone", Localizer["AppHomePhone"], null, Localizer["AppHomeSignOut"], None, Bad)
                        { Tap = 2.4 },
                    new FilmRow("ThisPC", Localizer["AppHomeLaptop"])
                ], Tablet) { Person = Sara, Label = Localizer["AppHomeTablet"] },
            new(Localizer["AppHomeAndThenTheTabletComesInAsOnStreaming"],
                [
                    new FilmTitle(Localizer["AppHomeSignedInOn"]),
                    new FilmRow("ThisPC", Localizer["AppHomeLaptop"]),
                    new FilmRow("Tablet", Localizer["AppHomeTablet"], Localizer["AppHomeThisDevice"], null, New)
                        { At = 0.4 },
                    new FilmRow("CellPhone", Localizer["AppHomePhone"], null, Localizer["SignedOut"], Used),
                    new FilmNote(Localizer["AppHomeOfDevices", 2, 2])
                ], Tablet) { Person = Sara, Label = Localizer["AppHomeTablet"] }
        ],

        "accounts" =>
        [
            new(Localizer["AppHomeSaraAndEmmaShareTheShopSTabletSaraIs"],
                [new FilmAppBar(Localizer["AppHomeTasks"], Sara), new FilmStep("sara@nortatec.com"), ..SaraTasks], Tablet)
                { Person = Sara },
            new(Localizer["AppHomeEmmaOpensTheMenuAndPicksHerOwn"],
                [
                    new FilmAppBar(Localizer["AppHomeTasks"], Sara, null, 0.3),
                    new FilmStep("sara@nortatec.com"), ..SaraTasks,
                    new FilmMenu(
                    [
                        new FilmRow("Contact", "Sara", "sara@nortatec.com", null, Picked) { Person = Sara },
                        new FilmRow("Contact", "Emma", "emma@nortatec.com") { Person = Emma, Tap = 2.0 },
                        new FilmRow("AddFriend", Localizer["AppHomeAddAnotherAccount"]),
                        new FilmRow("Settings", Localizer["NewProjectSampleProfile"], null, null, Off),
                        new FilmRow("Sunny", Localizer["ThemeLight"], null, null, Off)
                    ]) { At = 0.8 }
                ], Tablet) { Person = Emma },
            new(Localizer["AppHomeAndSheSInHersWhileSaraStaysSignedIn"],
                [
                    new FilmAppBar(Localizer["AppHomeTasks"], Emma), new FilmStep("emma@nortatec.com"),
                    new FilmRow("Task", Localizer["AppHomeUpdateThePrices"], null, Localizer["AssistantToday"], New)
                        { At = 0.2 },
                    new FilmRow("Task", Localizer["AppHomeReplyToNoah"], null, Localizer["AppHomeMon"], New)
                        { At = 0.35 },
                    new FilmNote(Localizer["AppHomeSwitchedSaraIsStillSignedIn"], Good) { At = 0.8 }
                ], Tablet) { Person = Emma }
        ],

        "groups" =>
        [
            new(Localizer["AppHomeEachUserSeesTheFeaturesOfTheirGroupA"],
                [
                    new FilmStep(Localizer["AppHomeMember"]),
                    new FilmTitle(Localizer["ThemeOverlayMenu"]), ..MemberMenu
                ], Phone) { Person = Noah },
            new(Localizer["AppHomeEarlyAdoptersSeeNewOnesFirst"],
                [
                    new FilmStep(Localizer["AppHomeEarlyAdopter"]),
                    new FilmTitle(Localizer["ThemeOverlayMenu"]), ..MemberMenu,
                    new FilmRow("Robot", Localizer["AppHomeAIReports"], null, Localizer["AppHomeNew"],
                        New, Accent) { At = 0.4 }
                ], Phone) { Person = Lucas },
            new(Localizer["AppHomeHigherPlansGetPremiumOnes"],
                [
                    new FilmStep(Localizer["AppHomePremium"]),
                    new FilmTitle(Localizer["ThemeOverlayMenu"]), ..MemberMenu,
                    new FilmRow("Diamond", Localizer["AppHomeExports"], null, null,
                        New) { At = 0.4 }
                ], Phone) { Person = Sara },
            new(Localizer["AppHomeAndSensitiveOnesStayWithTheAdmins"],
                [
                    new FilmStep(Localizer["AppHomeAdmin"]),
                    new FilmTitle(Localizer["ThemeOverlayMenu"]), ..MemberMenu,
                    new FilmRow("Permissions", Localizer["AppHomeUsersAndRoles"], null, null,
                        New) { At = 0.4 }
                ], Phone) { Person = Emma }
        ],

        "ai-sign-in" =>
        [
            new(Localizer["AppHomeYouAskTheAIYouUseEveryDay"],
                [AskForMugs, new FilmBubble(Localizer["AppHomeINeedToSignInToYourappComForYouFirst"], false) { At = 1.2 }], Browser)
            { Url = "grok.com" },
            new(Localizer["AppHomeItSignsInToYourAppWithOAuth21AndYou"],
                [AskForMugs, new FilmDialog("yourapp.com",
                new FilmText(Localizer["AppHomeGrokWantsToSeeYourOrdersAndOrderFor"]),
                new FilmButton(Localizer["AssistantApprove"], 1.8, Accent)){ At = 0.3 }], Browser)
            { Url = "yourapp.com/sign-in" },
            new(Localizer["AppHomeAndThenItActsForYouInsideYourApp"],
                [AskForMugs, new FilmBubble(Localizer["AppHomeDoneTwoBlueMugsArrivingOnFriday", "$48"]) { At = 0.6 }],
                Browser) { Url = "grok.com" }
        ],

        "sso" =>
        [
            new(Localizer["AppHomeSingleSignOnWithKeycloakStaffSignIn"],
                [
                    new FilmTitle(Localizer["AppHomeSignIn"]),
                    new FilmButton(Localizer["AppHomeSignInWithYourCompany"], 1.4, Accent),
                    new FilmText(Localizer["AppHomeOrWithYourEmail"])
                ], Browser) { Url = "yourapp.com/sign-in", Person = Emma },
            new(Localizer["AppHomeOnTheirCompanySOwnSignInPage"],
                [
                    new FilmTitle("Acme"), new FilmField("emma@nortatec.com", Localizer["AppHomeEmail"]),
                    new FilmButton(Localizer["AppHomeSignIn"], 1.4)
                ], Browser) { Url = "sso.acme.com", Person = Emma },
            new(Localizer["AppHomeAndTheyReInWithNoNewPasswordToKeep"],
                [
                    new FilmAppBar(Localizer["AppDashboardTitle"], Emma), new FilmNote(Localizer["AppHomeSignedIn"],
                    Good) { At = 0.4 },
                    new FilmStat("128", Localizer["AppHomeOrdersThisWeek"])
                ], Browser) { Url = "yourapp.com/admin", Person = Emma }
        ],

        "recaptcha" =>
        [
            new(Localizer["AppHomePeopleGetThroughWithOneTap"],
                [
                    new FilmTitle(Localizer["AppHomeCreateAnAccount"]), new FilmField("sara@example.com", Localizer["AppHomeEmail"]),
                    new FilmChoice(Localizer["AppHomeIMNotARobot"], null, Picked, 1.2)
                ], Browser) { Url = "yourapp.com/sign-up", Person = Sara },
            new(Localizer["AppHomeWhileBotsAreTurnedAwayBeforeTheyMake"],
                [
                    new FilmTitle(Localizer["AppHomeSignUpsToday"]),
                    new FilmRow("Contact", "Sara", "sara@example.com", Localizer["AppHomeNew"], None, Good)
                        { Person = Sara },
                    new FilmRow("Blocked2", Localizer["AppHomeAttemptsByBots", "1,240"], null, Localizer["AppHomeBlocked"],
                        New, Bad) { At = 0.7 }
                ], Browser) { Url = "yourapp.com/admin/users" }
        ],

        "firewall" =>
        [
            new(Localizer["AppHomeAWebApplicationFirewallStopsAttacks"],
                [
                    new FilmTitle(Localizer["AppHomeTraffic"]),
                    new FilmRow("Shield", Localizer["AppHomeAnAttackOnAKnownSecurityFlaw"], null, Localizer["AppHomeBlocked"],
                        New, Bad) { At = 0.6 },
                    new FilmRow("People", Localizer["AppHomeYourUsers"], null, Localizer["AppHomeServed"], None, Good)
                ], Browser),
            new(Localizer["AppHomeAndAFloodOfTrafficMeantToTakeItDown"],
                [
                    new FilmTitle(Localizer["AppHomeTraffic"]),
                    new FilmRow("Shield", Localizer["AppHomeAFloodOf2MillionRequestsAMinute"], null, Localizer["AppHomeBlocked"],
                        New, Bad) { At = 0.6 },
                    new FilmRow("People", Localizer["AppHomeYourUsers"], null, Localizer["AppHomeServed"], None, Good)
                ], Browser)
        ],

        "focused" =>
        [
            new(Localizer["AppHomeItAnswersAboutYourApp"],
                [
                    new FilmBubble(Localizer["AppHomeHowDoIReturnAnOrder"], true),
                    new FilmBubble(Localizer["AppHomeOpenOrdersTapTheOrderThenReturnIt"], false) { At = 1.0 }
                ], Phone),
            new(Localizer["AppHomeAndPolitelyTurnsTheRestDown"],
                [
                    new FilmBubble(Localizer["AppHomeWhoWinsTheMatchTonight"], true),
                    new FilmBubble(Localizer["AppHomeICanOnlyHelpWithOurShopAnythingAbout"], false) { At = 1 }
                ], Phone)
        ],

        "device-support" =>
        [
            new(Localizer["AppHomeAskedInEdgeOnWindows"],
                [HowToInstall, new FilmBubble(Localizer["AppHomeClickTheInstallButtonAtTheEndOfEdgeS"], false) { At = 1.0 }],
                Desktop) { Label = "Windows · Edge" },
            new(Localizer["AppHomeAndOnAnAndroidPhoneTheAnswerFitsThe"],
                [HowToInstall, new FilmBubble(Localizer["AppHomeOpenChromeSMenuAndTapAddToHomeScreen"], false) { At = 1.0 }],
                Phone) { Label = "Android · Chrome" }
        ],

        "search-data" =>
        [
            new(Localizer["AppHomeItSearchesYourAppSOwnData"],
                [
                    new FilmBubble(Localizer["AppHomeDoYouHaveTheBlueMugInStock"], true),
                    new FilmBubble(Localizer["AppHomeYesInTwoSizes"]) { At = 1.0 },
                    new FilmRow("ShoppingCart", Localizer["AppHomeBlueMugSmall"], null, Localizer["AssistantUnitsLeft", 12],
                        New) { At = 1.4 },
                    new FilmRow("ShoppingCart", Localizer["AppHomeBlueMugLarge"], null, Localizer["AssistantUnitsLeft", 4],
                        New) { At = 1.6 }
                ], Phone),
            new(Localizer["AppHomeInTheUserSOwnLanguage"],
                [
                    new FilmBubble("ماگ آبی موجود دارید؟", true),
                    new FilmBubble("بله، در دو اندازه:") { At = 1.0 },
                    new FilmRow("ShoppingCart", "ماگ آبی، کوچک", null, "۱۲ عدد", New) { At = 1.4 },
                    new FilmRow("ShoppingCart", "ماگ آبی، بزرگ", null, "۴ عدد", New) { At = 1.6 }
                ], Phone) { Rtl = true }
        ],

        "images" =>
        [
            new(Localizer["AppHomeItWritesTheAltTextOfEveryImage"],
                [new FilmTitle(Localizer["AppHomeNewProduct"]), new FilmPicture(Photo),
                    new FilmField(Localizer["AppHomeABlueMugOnAWoodenTableInTheSun"], Localizer["AppHomeAltTextWrittenByAI"], true) { At = 0.6 }
                ], Phone),
            new(Localizer["AppHomeAndTurnsInappropriateOnesAway"],
                [new FilmTitle(Localizer["AppHomeNewProduct"]), new FilmPicture(AppHomePicture.Blocked),
                    new FilmNote(Localizer["AppHomeThisImageCanTBePosted"], Bad) { At = 0.8 }
                ], Phone)
        ],

        "handover" =>
        [
            new(Localizer["AppHomeWhenTheAssistantCanTHelp"],
                [ChargedTwice, new FilmBubble(Localizer["AppHomeICanTLookIntoPaymentsSoIMAskingA"], false) { At = 1.0 }],
                Phone),
            new(Localizer["AppHomeAPersonTakesOverWithTheWhole"],
                [
                    ChargedTwice, new FilmNote(Localizer["AppHomeEmmaJoinedTheChat"], Neutral) { At = 0.4 },
                    new FilmBubble(Localizer["AppHomeHiSaraIMEmmaIVeRefundedTheSecond"], false) { At = 1.2 }
                ], Phone)
        ],

        "human-in-the-loop" =>
        [
            new(Localizer["AppHomeAskedToClearTheAppSDataOnThisDevice"],
                [ClearAppData, ..ClearAppDataCard(1, 2.8)], Phone) { Person = Sara },
            new(Localizer["AppHomeItAsksForATapOnAConfirmCardSoNothing"],
                [
                    ClearAppData, ..ClearAppDataCard(0),
                    new FilmNote(Localizer["AiChatApprovalClearAppFilesApproved"], Good) { At = 0.5 }
                ], Phone) { Person = Sara }
        ],

        "voice" =>
        [
            new(Localizer["AppHomeTalkToIt"],
                [
                    new FilmPicture(Voice, Localizer["AppHomeListening"]),
                    new FilmBubble(Localizer["AppHomeWhereSMyOrder"], true) { At = 1.6 }
                ], Phone),
            new(Localizer["AppHomeHearItAnswer"],
                [
                    new FilmBubble(Localizer["AppHomeWhereSMyOrder"], true),
                    new FilmBubble(Localizer["AppHomeOnItsWayItArrivesOnFridayMorning"], false) { At = 0.4 },
                    new FilmNote(Localizer["AppHomeReadingItOutLoud"], Accent) { At = 0.8 }
                ], Phone),
            new(Localizer["AppHomeOrGiveItAFileToRead"],
                [
                    new FilmRow("Attach", "invoice.pdf", "240 KB", null, New),
                    new FilmBubble(Localizer["AppHomeThisInvoiceIsDueOnMonday", "$240"]) { At = 1.0 }
                ], Phone)
        ],

        "brain" =>
        [
            new(Localizer["AppHomeYouTellYourAIAssistantHowToBehaveIn"],
                [
                    new FilmTitle(Localizer["AppHomeAIAssistantSettings"]),
                    new FilmField(Localizer["AppHomeBeBriefAndWarmTellPeopleAboutThis"],
                        Localizer["AppHomeInstructions"], true),
                    new FilmButton(Localizer["Save"], 2.4, Accent), new FilmNote(Localizer["AppHomeSavedAndLiveNow"], Good) { At = 2.8 }
                ], Laptop) { Url = "yourapp.com/admin/assistant", Person = Emma },
            new(Localizer["AppHomeAndAMomentLaterItTalksToYour"],
                [
                    new FilmBubble(Localizer["AppHomeHi"], true),
                    new FilmBubble(Localizer["AppHomeHiSaraThisWeekEveryMugIs20OffShallI"]) { At = 0.8 }
                ], Phone) { Person = Sara }
        ],

        "agentic" =>
        [
            new(Localizer["AppHomeItDoesnTOnlyAnswerItActsWithTheTools"],
                [
                    ChangeOrder,
                    new FilmRow("ShoppingCart", Localizer["AppHomeLookingAtOrder", 1044], null, null, New) { At = 0.8 },
                    new FilmRow("ShoppingCart", Localizer["AppHomeChangingTheMug"], null, null, New) { At = 1.6 }
                ], Phone),
            new(Localizer["AppHomeBuiltOnMicrosoftAgentFramework"],
                [
                    ChangeOrder,
                    new FilmBubble(Localizer["AppHomeDoneOrderHasTheBlueMugNowIEmailedYou", 1044]) { At = 0.5 },
                    new FilmRow("ShoppingCart", Localizer["AppHomeOrder2", 1044], Localizer["AppHomeBlueMug"], "$24", New)
                        { At = 1.0 }
                ], Phone)
        ],

        "mcp" =>
        [
            new(Localizer["AppHomeForExampleSelvaVexItselfInGrokCom"],
                [
                    new FilmTitle(Localizer["AppHomeAddCustomConnector"]),
                    new FilmField("https://api.platform.example/mcp", Localizer["AppHomeServerUrl"], true),
                    new FilmButton(Localizer["Add"], 2.4, Accent)
                ], Browser) { Url = "grok.com", Person = Emma },
            new(Localizer["AppHomeSignInOnceAndAllowIt"],
                [
                    new FilmTitle("bit Fabric"), new FilmField("emma@yourapp.com", Localizer["AppHomeEmail"]),
                    new FilmText(Localizer["AppHomeGrokWantsToSeeYourSitesHealth"]),
                    new FilmButton(Localizer["AssistantApprove"], 1.8, Accent)
                ], Browser) { Url = "platform.example/sign-in", Person = Emma },
            new(Localizer["AppHomeThenAskAboutYourSitesHealth"],
                [
                    new FilmBubble(Localizer["AppHomeGiveMeAStatusReportOnMySitesHealth"], true),
                    new FilmBubble(Localizer["AppHomeHereSHowYourSitesAreDoing"]) { At = 1.0 },
                    new FilmRow("Globe", "yourapp.com", Localizer["AppHomeAllHealthy"], "✓", New, Good) { At = 1.4 },
                    new FilmRow("Globe", "shop.yourapp.com", Localizer["AppHomeEmailIsnTAnswering"], "✕", New, Bad)
                        { At = 1.7 }
                ], Browser) { Url = "grok.com", Person = Emma }
        ],

        "rtl" =>
        [
            new(Localizer["AppHomeInEnglishTheAppReadsFromLeftToRight"],
                [
                    new FilmTitle("Welcome"),
                    new FilmText("Handmade mugs, shipped in a day."),
                    new FilmRow("ShoppingCart", "Blue mug", null, "$24"),
                    new FilmButton("Shop now")
                ], Phone) { Label = "English" },
            new(Localizer["AppHomeInPersianAndArabicTheWholeAppTurns"],
                [
                    new FilmTitle("خوش آمدید"),
                    new FilmText("ماگ\u200Cهای دست\u200Cساز، با ارسال یک\u200Cروزه."),
                    new FilmRow("ShoppingCart", "ماگ آبی", null, "۲۴ دلار"),
                    new FilmButton("همین حالا بخرید")
                ], Phone) { Label = "فارسی", Rtl = true }
        ],

        "time-zone" =>
        [
            new(Localizer["AppHomeEachUserPicksTheTimeZoneTheyWantToSee"],
                [
                    new FilmTitle(Localizer["ThemeOverlayMenu"]),
                    new FilmRow("Clock", Localizer["AppHomeTimeZone"], null, Localizer["AppHomeTehran"], Picked),
                    new FilmRow("Calendar", Localizer["AppHomeCalendar"], null, Localizer["AppHomeGregorian"])
                ], Phone),
            new(Localizer["AppHomeEveryTimeInTheAppIsShownInIt"],
                [
                    new FilmTitle(Localizer["NewProjectSampleOrders"]),
                    new FilmRow("ShoppingCart", Localizer["AppHomeOrderArrives", 1042], Localizer["AppHome7November"],
                        Localizer["AppHome1030TehranTime"])
                ], Phone),
            new(Localizer["AppHomeAndInAnotherCalendarIfTheyLike"],
                [
                    new FilmTitle(Localizer["NewProjectSampleOrders"]),
                    new FilmRow("ShoppingCart", Localizer["AppHomeOrderArrives", 1042], "۱۶ آبان ۱۴۰۵", "10:30"),
                    new FilmNote(Localizer["AppHomePersianCalendar"])
                ], Phone)
        ],

        "translator" =>
        [
            new(Localizer["AppHomeAddALanguageAndTheAITranslatesThe"],
                [
                    new FilmTitle(Localizer["AppHomeLanguages"]), English,
                    new FilmRow("LocaleLanguage", "Français", null, Localizer["AppHomeTranslating"], New, Accent) { At = 0.6 }
                ], Browser) { Url = "yourapp.com/admin/languages" },
            new(Localizer["AppHomeInMoments"],
                [
                    new FilmTitle(Localizer["AppHomeLanguages"]), English,
                    new FilmRow("LocaleLanguage", "Français", null, "100%", None, Good)
                ], Browser) { Url = "yourapp.com/admin/languages" },
            new(Localizer["AppHomeAndYourAppSpeaksIt"],
                [new FilmTitle("Bienvenue"), new FilmText("Des tasses faites main, livrées en un jour."), new FilmButton("Acheter")], Phone)
                { Label = "Français" }
        ],

        "found" =>
        [
            new(Localizer["AppHomeEachLanguageHasPagesOfItsOwnWhich"],
                [
                    new FilmField("tasses faites main"),
                    new FilmRow("Globe", "Tasses faites main, livrées en un jour", "yourapp.com/fr", null, New)
                        { At = 0.8 }
                ], Browser) { Url = "google.com" },
            new(Localizer["AppHomeSoPeopleFindYouInTheirOwnLanguage"],
                [
                    new FilmField("ماگ دست\u200Cساز"),
                    new FilmRow("Globe", "ماگ\u200Cهای دست\u200Cساز، با ارسال یک\u200Cروزه", "yourapp.com/fa", null, New)
                        { At = 0.8 }
                ], Browser) { Url = "google.com", Rtl = true }
        ],

        "any-ai" =>
        [
            new(Localizer["AppHomeWhicheverAIYouUse"],
                [
                    new FilmChips(Agents),
                    new FilmBubble(Localizer["AppHomeMakeTheSignUpPageFriendlier"], true) { At = 0.6 },
                    new FilmBubble(Localizer["AppHomeHereItIsInTheWorkbenchOnEveryDevice"]) { At = 1.5 }
                ], Editor),

            new(Localizer["AppHomeDesignsYourPagesInTheWorkbenchNotIn"],
                [
                    new FilmChips(Agents, 1),
                    ..SignUpPage
                ], Browser) { Url = "localhost/workbench/sign-up" }
        ],

        "real-components" =>
        [
            new(Localizer["AppHomeInTheWorkbenchPagesAreDrawnWithYour"],
                [new FilmStep(Localizer["AppHomeInTheWorkbench"]), DraggedCalendar], Browser)
            { Url = "localhost/workbench/calendar" },
            new(Localizer["AppHomeAndInYourAppItSTheVerySameCalendarSo"],
                [new FilmStep(Localizer["AppHomeInYourApp"]), DraggedCalendar], Browser)
            { Url = "yourapp.com/calendar" }
        ],

        "states" =>
        [
            new(Localizer["AppHomeEveryStateOfAPageIsOneClickAwayReady"],
                [new FilmChips(States), ..Orders], Browser)
            { Url = "localhost/workbench" },
            new(Localizer["AppHomeLoading"], [
                    new FilmChips(States, 1),
                    new FilmRow("ShoppingCart", "· · ·", null, null, Off, Neutral),
                    new FilmRow("ShoppingCart", "· · ·", null, null, Off, Neutral)
                ], Browser) { Url = "localhost/workbench" },
            new(Localizer["AppHomeEmpty"], [
                    new FilmChips(States, 2),
                    new FilmText(Localizer["AppHomeNoOrdersYet"]),
                    new FilmButton(Localizer["AppHomeAddAProduct"], Tone: Accent)
                ], Browser) { Url = "localhost/workbench" },
            new(Localizer["AppHomeOrFailedOnPhonesTabletsAndDesktopsIn"], [
                    new FilmChips(States, 3),
                    new FilmNote(Localizer["AppHomeCouldnTLoadTheOrders"], Bad),
                    new FilmButton(Localizer["PosRetry"], Tone: Accent)
                ], Browser) { Url = "localhost/workbench" }
        ],

        "side-by-side" =>
        [
            new(Localizer["AppHomeTheWorkbenchShowsOnePageOnAPhoneA"],
                [new FilmFrames([new FilmFrame(Phone, "iPhone"), new FilmFrame(Tablet, "iPad"),
                    new FilmFrame(Desktop, "Windows")])], Browser)
            { Url = "localhost/workbench/orders" },
            new(Localizer["AppHomeInLightDarkAndRightToLeftTooSoA"],
                [
                    new FilmFrames([new FilmFrame(Phone, Localizer["ThemeLight"]) { Dark = false },
                        new FilmFrame(Phone, Localizer["Dark"]) { Dark = true },
                        new FilmFrame(Phone, "فارسی") { Dark = false, Rtl = true },
                        new FilmFrame(Desktop, $"{Localizer["Dark"]} · فارسی") { Dark = true, Rtl = true }], 1.6)
                ], Browser) { Url = "localhost/workbench/orders" }
        ],

        "screenshots" =>
        [
            new(Localizer["AppHomeAskYourAIForTheStoreScreenshots"],
                [
                    new FilmBubble(Localizer["AppHomeMakeTheStoreScreenshots"], true) { At = 0.4 },
                    new FilmRow("CellPhone", "App Store", null, "✓", New, Good) { At = 1.0 },
                    new FilmRow("CellPhone", "Google Play", null, "✓", New, Good) { At = 1.3 },
                    new FilmRow("WindowsLogo", "Microsoft Store", null, "✓", New, Good) { At = 1.6 }
                ], Editor),
            new(Localizer["AppHomeAndTheWorkbenchMakesThemPixelExact"],
                [
                    new FilmFrames([new FilmFrame(Phone, "App Store") { Caption = Localizer["AppHomeAllYourOrders"] },
                        new FilmFrame(Phone, "Google Play") { Caption = Localizer["AppHomePayInOneTap"], Tone = Good },
                        new FilmFrame(Desktop, "Microsoft Store") { Caption = Localizer["AppHomeWorksOffline"] }])
                ], Browser) { Url = "localhost/workbench/screenshots" }
        ],

        "flows" =>
        [
            new(Localizer["AppHomeTheWorkbenchDrawsHowYourPagesLeadTo"], [new FilmFlow(CheckoutFlow)], Browser)
            { Url = "localhost/workbench/flows/checkout" },
            new(Localizer["AppHomeSoTheWholeTeamSeesTheJourneyAtA"],
                [new FilmFlow(CheckoutFlow), new FilmNote(Localizer["AppHomeSharedWithTheTeam"], Neutral) { At = 2.4 }],
                Laptop) { Url = "localhost/workbench/flows/checkout" }
        ],

        "review" =>
        [
            new(Localizer["AppHomeAtAHappyMoment"], [new FilmDone(Localizer["AppHomeOrderPlaced"], Good, Localizer["AppHomeArrivingOnFriday"])], Phone),
            new(Localizer["AppHomeTheAppAsksForARatingInTheStoreSOwn"],
                [
                    new FilmDone(Localizer["AppHomeOrderPlaced"], Good, Localizer["AppHomeArrivingOnFriday"]),
                    new FilmDialog(Localizer["AppHomeEnjoyingTheApp"], new FilmText(Localizer["AppHomeTapAStarToRateItOnGooglePlay"]),
                        new FilmTitle("★★★★★"), new FilmButton(Localizer["AppHomeSubmit"], 2.0)) { At = 0.4 }
                ], Phone)
        ],

        "messages" =>
        [
            new(Localizer["AppHomeYourAppSendsEmails"],
                [new FilmDone(Localizer["AppHomeOrderPlaced"], Good), new FilmBanner(Localizer["AppHomeMail"], Localizer["AppHomeYourOrderIsConfirmed", 1044]) { At = 0.8 }], Phone),
            new(Localizer["AppHomeAndTextMessagesFromYourOwnApp"],
                [new FilmTitle(Localizer["NewProjectSampleOrders"]), ..Orders,
                    new FilmBanner(Localizer["AppHomeMessages"], Localizer["AppHomeYourOrderShipsToday", 1044]) { At = 0.6 }], Phone)
        ],

        "push" =>
        [
            new(Localizer["AppHomeNotificationsReachUsersOnTheWeb"],
                [new FilmTitle("10:24"), new FilmBanner(Localizer["AppHomeYourApp"], Localizer["AppHomeYourOrderIsOutForDelivery"]) { At = 0.5 }], Phone)
            { Label = Localizer["AppHomeLockScreen"] },
            new(Localizer["AppHomeAndInsideTheOpenAppLiveAsThings"],
                [new FilmTitle(Localizer["NewProjectSampleOrders"]), ..Orders,
                    new FilmRow("ShoppingCart", Localizer["AppHomeOrder2", 1045], Localizer["AppHomeJustPlaced"], "$26", New) { At = 1.0 }], Browser) { Url = "yourapp.com/admin" }
        ],

        "links" =>
        [
            new(Localizer["AppHomeEmmaSendsSaraALinkToAMug"],
                [new FilmStep(Localizer["AppHomeMessages"]), new FilmBubble(Localizer["AppHomeLookAtThisOne"]), new FilmButton("yourapp.com/p/blue-mug", 1.4, Accent, true)], Phone)
            { Person = Sara, Label = Localizer["AppHomeHasTheApp"] },
            new(Localizer["AppHomeSaraHasYourAppSoTheLinkOpensRightIn"],
                [new FilmAppBar(Localizer["AppHomeYourApp"]), ..ProductPage, new FilmButton(Localizer["AppHomeAddToCart"])], Phone)
            { Person = Sara, Label = Localizer["AppHomeHasTheApp"] },
            new(Localizer["AppHomeNoahGetsTheSameLinkButDoesnTHaveThe"],
                [new FilmStep(Localizer["AppHomeMessages"]), new FilmBubble(Localizer["AppHomeLookAtThisOne"]), new FilmButton("yourapp.com/p/blue-mug", 1.4, Accent, true)], Phone)
            { Person = Noah, Label = Localizer["AppHomeNoApp"] },
            new(Localizer["AppHomeSoItOpensTheSamePageInHisBrowserWith"],
                [..ProductPage, new FilmButton(Localizer["AppHomeGetTheApp"])], Phone)
            { Url = "yourapp.com/p/blue-mug", Person = Noah, Label = Localizer["AppHomeNoApp"] }
        ],

        "ads" =>
        [
            new(Localizer["AppHomeUsersCanEarnSomethingByWatchingAnAd"],
                [new FilmTitle(Localizer["AppHomeGet50Coins"]), new FilmText(Localizer["AppHomeSpendThemOnADiscountOnYourNextOrder"]), new FilmButton(Localizer["AppHomeWatchAnAd"], 1.3)], Phone),
            new(Localizer["AppHomeTheyWatchItToTheEnd"],
                [new FilmPicture(Video, Localizer["AppHomeAd015"])], Phone),
            new(Localizer["AppHomeAndGetTheirReward"],
                [new FilmDone(Localizer["AppHome50Coins"], Good)], Phone)
        ],

        "payments" =>
        [
            new(Localizer["AppHomeUsersPayInsideTheApp"],
                [new FilmTitle(Localizer["NewProjectFilmCheckout"]), ..Cart, new FilmRow("Money", Localizer["AppHomeCardEndingIn", "4242"]), new FilmButton(Localizer["AppHomePay", "$48"], 1.4)], Phone),
            new(Localizer["AppHomeAndTheMoneyIsYours"],
                [new FilmDone(Localizer["AppHomePaid"], Good, "$48")], Phone)
        ],

        "live-dashboard" =>
        [
            new(Localizer["AppHomeTheDashboardShowsWhatIsHappening"],
                [new FilmTitle(Localizer["AssistantToday"]), new FilmStat("41", Localizer["AppHomeOrders"]), new FilmBars(30, 45, 40, 60, 50, 70, 55)], Browser) { Url = "yourapp.com/admin" },
            new(Localizer["AppHomeAndUpdatesByItselfAsAnOrderComesIn"],
                [new FilmTitle(Localizer["AssistantToday"]), new FilmStat("42", Localizer["AppHomeOrders"]) { At = 0.5 }, new FilmBars(30, 45, 40, 60, 50, 70, 75), new FilmRow("ShoppingCart", Localizer["AppHomeOrder2", 1045], Localizer["AppHomeJustPlaced"], "$26", New) { At = 0.5 }], Browser) { Url = "yourapp.com/admin" }
        ],

        "concurrency" =>
        [
            new(Localizer["AppHomeEmmaOpensTheBlueMugSPageItS24"],
                MugPrice("$24").ToArray(), Laptop) { Url = "yourapp.com/admin/products/12", Person = Emma },
            new(Localizer["AppHomeLucasOpensTheSamePageAtTheSameTime"],
                MugPrice("$24").ToArray(), Laptop) { Url = "yourapp.com/admin/products/12", Person = Lucas },
            new(Localizer["AppHomeEmmaChangesThePriceTo26AndSavesIt"],
                [new FilmTitle(Localizer["AppHomeBlueMug"]), new FilmField("$26", Localizer["AppHomePrice"], true), new FilmButton(Localizer["Save"], 2.0), new FilmNote(Localizer["AppHomeSaved"], Good) { At = 2.4 }], Laptop) { Url = "yourapp.com/admin/products/12", Person = Emma },
            new(Localizer["AppHomeThenLucasStillOnTheOldPageChangesIt"],
                [new FilmTitle(Localizer["AppHomeBlueMug"]), new FilmField("$22", Localizer["AppHomePrice"], true), new FilmButton(Localizer["Save"], 2.0),
                    new FilmDialog(Localizer["AppHomeThisChanged"], new FilmText(Localizer["AppHomeEmmaChangedThePriceTo26WhileYouWere"]),
                        new FilmButton(Localizer["AppHomeSeeTheChange"], 3.8)) { At = 2.5 }], Laptop)
            { Url = "yourapp.com/admin/products/12", Person = Lucas }
        ],

        "portable" =>
        [
            new(Localizer["AppHomeOneFileAndNoInstaller"], [new FilmStep(Localizer["AppHomeDownloads"]), new FilmRow("Download", "YourApp.exe", "48 MB", null, New) { At = 0.3 }], Desktop),
            new(Localizer["AppHomeOpenItAndItRunsOnWindows7AndLater"], [new FilmTitle(Localizer["NewProjectSampleOrders"]), ..Orders], Desktop)
        ],

        "updates" =>
        [
            new(Localizer["AppHomeWhenYouReleaseANewVersion"],
                [new FilmTitle(Localizer["NewProjectSampleOrders"]), ..Orders, new FilmBanner(Localizer["AppHomeYourApp"], Localizer["AppHomeUpdatingToVersion", "2.4"]) { At = 0.8 }], Desktop),
            new(Localizer["AppHomeEveryUserHasItWithoutDoingAnything"],
                [new FilmNote(Localizer["AppHomeVersion", "2.4"], Good), new FilmTitle(Localizer["NewProjectSampleOrders"]), ..Orders], Desktop)
        ],

        "kiosk" =>
        [
            new(Localizer["AppHomeAWindowsAppUsuallyHasTheTaskbarAnd"], OrderHere.ToArray(), Desktop),
            new(Localizer["AppHomeInKioskModeYourAppAloneFillsThe"], OrderHere.ToArray(), Kiosk),
            new(Localizer["AppHomeAndNobodyCanLeaveItOrOpenAnything"], [..OrderHere, new FilmNote(Localizer["AppHomeOnlyThisApp"], Neutral) { At = 0.4 }], Kiosk)
        ],

        "components" =>
        [
            new(Localizer["AppHomeADataGridToSearchSortAndPageThrough"], [new FilmTitle(Localizer["NewProjectSampleOrders"]), OrdersGrid], Browser) { Url = "yourapp.com/admin/orders" },
            new(Localizer["AppHomeAFullCalendar"], [new FilmCalendar(Localizer["AppHomeNovember"], CalendarEvents)], Browser) { Url = "yourapp.com/admin/calendar" },
            new(Localizer["AppHomeChartsAnd100MoreReadyToUse"],
                [new FilmTitle(Localizer["AppHomeSales"]), new FilmStat("$12,480", Localizer["AppHomeThisMonth"]), new FilmBars(new[] { 20, 35, 50, 45, 65, 80, 90 })], Browser) { Url = "yourapp.com/admin/reports" }
        ],


        "image-editor" =>
        [
            new(Localizer["AppHomeCropAPhotoInTheApp"], [new FilmTitle(Localizer["AppHomeProductPhoto"]), new FilmPicture(Crop), new FilmTools(EditorTools, 0)], Phone),
            new(Localizer["AppHomeTurnIt"], [new FilmTitle(Localizer["AppHomeProductPhoto"]), new FilmPicture(Rotate), new FilmTools(EditorTools, 1)], Phone),
            new(Localizer["AppHomeResizeItDrawOnItAndMoreWithout"], [new FilmTitle(Localizer["AppHomeProductPhoto"]), new FilmPicture(Photo, "1080 × 1080"), new FilmTools(EditorTools, -1), new FilmNote(Localizer["AppHomeSaved"], Good) { At = 0.6 }], Phone)
        ],
        "scanner" =>
        [
            new(Localizer["AppHomePointTheCameraAtACode"], [new FilmTitle(Localizer["AppHomeAddStock"]), new FilmPicture(Scan, Localizer["AppHomeHoldTheBarcodeInTheFrame"])], Phone),
            new(Localizer["AppHomeAndTheAppReadsItAtOnce"], [new FilmTitle(Localizer["AppHomeAddStock"]), new FilmRow("QRCode", Localizer["AppHomeBlueMug"], Localizer["AppHomeInStock", 13], "+1", New, Good)], Phone)
        ],

        "rebrand" =>
        [
            new(Localizer["AppHomeShowTheAIASiteOrADesignYouLike"],
                BrandPage("Bloom Flowers", Localizer["AppHomeFreshFlowersDeliveredToday"]).ToArray(), Browser) { Url = "bloomflowers.com", Restyled = true },
            new(Localizer["AppHomeAskItToGiveYourAppThatLook"],
                [
                    new FilmBubble(Localizer["AppHomeMakeMyAppLookLikeBloomflowersCom"], true) { At = 0.4 },
                    new FilmBubble(Localizer["AppHomeOnItItsColorsFontsAndCornersOnEvery"]) { At = 1.4 }
                ], Editor),
            new(Localizer["AppHomeAndEveryPageOfYourAppTakesIt"],
                BrandPage(Localizer["AppHomeYourShop"], Localizer["AppHomeHandmadeMugsShippedInADay"]).ToArray(), Browser) { Url = "yourapp.com", Restyled = true }
        ],

        "port" =>
        [
            new(Localizer["AppHomeBringOverAnAppYouAlreadyHave"],
                [
                    new FilmTitle(Localizer["AppHomeTheOldApp"]),
                    new FilmRow("People", Localizer["NewProjectSampleCustomers"]), new FilmRow("Money", Localizer["AppHomeInvoices"]),
                    new FilmRow("BarChartVerticalFill", Localizer["AppHomeReports"])
                ], Desktop),
            new(Localizer["AppHomeFeatureByFeatureWithItsBusinessRules"],
                [
                    new FilmBubble(Localizer["AppHomeBringOverOurOldInvoicingApp"], true),
                    new FilmRow("People", Localizer["NewProjectSampleCustomers"], null, "✓", None, Good) { At = 0.6 },
                    new FilmRow("Money", Localizer["AppHomeInvoices"], null, Localizer["AppHomeNow"], New, Accent) { At = 1.0 },
                    new FilmRow("BarChartVerticalFill", Localizer["AppHomeReports"], null, Localizer["CalendarNextButtonTitle"], None) { At = 1.2 }
                ], Editor),
            new(Localizer["AppHomeAndItRunsOnEveryPlatform"],
                [new FilmTitle(Localizer["AppHomeInvoices"]), new FilmRow("Money", "INV-1042", "Sara", "$240"), new FilmRow("Money", "INV-1043", "Noah", "$80")], Phone)
        ],

        "deploy" =>
        [
            new(Localizer["AppHomeAskYourAIToPutTheAppOnline"],
                [new FilmBubble(Localizer["AppHomePutMyAppOnline"], true), new FilmRow("Server", Localizer["AppHomeYourServer"], Localizer["AppHomeSettingUp"], null, New) { At = 1.0 }], Editor),
            new(Localizer["AppHomeItGoesToYourOwnServerAndDomain"],
                [new FilmRow("Server", Localizer["AppHomeYourServer"], null, "✓", None, Good), new FilmRow("Globe", "yourapp.com", null, Localizer["NewProjectSampleLive"], None, Good) { At = 0.4 },
                    new FilmRow("Lock", "HTTPS", null, "✓", None, Good) { At = 0.8 }, new FilmRow("Shield", Localizer["AppHomeFirewall"], null, "✓", None, Good) { At = 1.2 }], Editor)
        ],
        "troubleshoot" =>
        [
            new(Localizer["AppHomeSomethingSWrongOnYourLiveAppTellYour"],
                [
                    new FilmBubble(Localizer["AppHomeSomeUsersCanTCheckOutSinceThis"], true),
                    new FilmRow("Bug", Localizer["AppHomeErrors"], Localizer["AppHomeCheckoutFailedUsers", 37], Localizer["AppHomeRead"], New) { At = 0.8 },
                    new FilmRow("Search", Localizer["AppHomeLogsAndBackgroundJobs"], null, Localizer["AppHomeRead"]) { At = 1.3 }
                ], Editor),
            new(Localizer["AppHomeFindsTheCauseAndFixesItWithATestThat"],
                [
                    new FilmRow("Search", Localizer["AppHomeTheCause"], Localizer["AppHomeDiscountCodesWithASpaceAtTheEnd"], "✓", None, Good) { At = 0.3 },
                    new FilmRow("TestBeaker", Localizer["AppHomeATestThatFailsWithoutTheFix"], null, "✓", None, Good) { At = 0.8 },
                    new FilmRow("Code", Localizer["AppHomeTheFix"], null, "✓", None, Good) { At = 1.3 }
                ], Editor),
            new(Localizer["AppHomeSoCheckoutWorksAgainAndStaysThatWay"],
                [new FilmTitle(Localizer["AppHomeYourOrder"]), ..Cart, new FilmButton(Localizer["AppHomePlaceOrder"], 0.8), new FilmNote(Localizer["AppHomeOrderPlaced2"], Good) { At = 1.5 }], Phone)
            { Person = Sara }
        ],
        "dev-mcp" =>
        [
            new(Localizer["AppHomeAThirdPartyServiceStoppedWorkingThis"],
                [
                    new FilmBubble(Localizer["AppHomeShippingRatesFromShipFastHavenTWorked"], true),
                    new FilmRow("PlugConnected", "dev-mcp", Localizer["AppHomeProductionReadOnly"], "✓", None, Good) { At = 0.8 },
                    new FilmRow("Search", Localizer["AppHomeLogsAndBackgroundJobs"], Localizer["AppHomeShipFastAnswersWithAnErrorSince0800"], Localizer["AppHomeRead"], New) { At = 1.3 },
                    new FilmRow("Database", Localizer["AppHomeDatabase"], Localizer["AppHomeOrdersWaitingForARate", 23], Localizer["AppHomeRead"], New) { At = 1.8 }
                ], Editor),
            new(Localizer["AppHomeSoYourOwnAINotSelvaVexFindsThe"],
                [
                    new FilmRow("Search", Localizer["AppHomeTheCause"], Localizer["AppHomeShipFastMovedToANewVersionOfIts"], "✓", None, Good) { At = 0.3 },
                    new FilmRow("TestBeaker", Localizer["AppHomeATestThatFailsWithoutTheFix"], null, "✓", None, Good) { At = 0.8 },
                    new FilmRow("Code", Localizer["AppHomeTheFix"], null, "✓", None, Good) { At = 1.3 },
                    new FilmNote(Localizer["AppHomeNothingChangedOnTheLiveApp"], Neutral) { At = 1.8 }
                ], Editor)
        ],
        "ai-dlc" =>
        [
            new(Localizer["AppHomeTheAIWorksLikeATeamOfExperienced"],
                [
                    new FilmBubble(Localizer["AppHomeAddDiscountCodes"], true),
                    new FilmRow("Chat", Localizer["AppHomeRequirements"], null, "✓", None, Good) { At = 0.6 },
                    new FilmRow("Edit", Localizer["AppHomePlan"], null, "✓", None, Good) { At = 1.0 },
                    new FilmRow("Color", Localizer["AppHomeDesign"], null, Localizer["AppHomeWaitingForYou"], New, Accent) { At = 1.4 }
                ], Editor),
            new(Localizer["AppHomeThenTheCodeWithAutomatedUITests"],
                [
                    new FilmRow("Code", Localizer["AppHomeCode"], null, "✓", None, Good),
                    new FilmRow("TestBeaker", Localizer["AppHomeUITests"], null, Localizer["AppHomePassed", 48], New, Good) { At = 0.6 },
                    new FilmRow("Rocket", Localizer["AppHomeReadyToShip"], null, "✓", None, Good) { At = 1.1 }
                ], Editor)
        ],
        "up-to-date" =>
        [
            new(Localizer["AppHomeOurTeamMakes500ImprovementsAMonth"],
                [
                    new FilmTitle(Localizer["AppHomeWhatSNew"]), new FilmStat("500+", Localizer["AppHomeImprovementsThisMonth"]),
                    new FilmRow("Shield", Localizer["AppHomeSecurityFixes"], null, null, None) { At = 0.6 },
                    new FilmRow("SpeedHigh", Localizer["AppHomeFasterPages"], null, null, None) { At = 0.9 },
                    new FilmRow("Puzzle", Localizer["AppHomeNewComponents"], null, null, None) { At = 1.2 }
                ], Browser) { Url = "platform.example/yourapp" },
            new(Localizer["AppHomeYourAIBringsThemIntoYourProjectKeeps"],
                [
                    new FilmBubble(Localizer["AppHomeUpdateMyProject"], true),
                    new FilmRow("PostUpdate", Localizer["AppHomeThisMonthSImprovements"], null, "✓", None, Good) { At = 0.6 },
                    new FilmRow("People", Localizer["AppHomeYourTeamSChanges"], null, Localizer["AppHomeKept"], None, Good) { At = 1.0 },
                    new FilmRow("TestBeaker", Localizer["AppHomeBuildAndTests"], null, "✓", None, Good) { At = 1.4 }
                ], Editor)
        ],

        "caching" =>
        [
            new(Localizer["AppHomeTheFirstVisitLoadsThePageFromYour"],
                [new FilmTitle(Localizer["AppHomeHandmadeMugsMadeToOrder"]), new FilmStat(Localizer["AppHomeS", "1.2"], Localizer["AppHomeTheFirstVisit"])], Phone) { Url = "yourapp.com" },
            new(Localizer["AppHomeAfterThatItComesFromCloseToTheUser"],
                [new FilmTitle(Localizer["AppHomeHandmadeMugsMadeToOrder"]), new FilmStat(Localizer["AppHomeS", "0.1"], Localizer["AppHomeEveryVisitAfterIt"]), new FilmNote(Localizer["AppHomeFromTheCache"], Neutral) { At = 0.5 }], Phone) { Url = "yourapp.com" }
        ],
        "telemetry" =>
        [
            new(Localizer["AppHomeWhenSomethingBreaksForAUser"],
                [new FilmDone(Localizer["AssistantSomethingWentWrong"], Bad, Localizer["AppHomeWeVeBeenToldAndWeReOnIt"])], Phone)
            { Person = Sara },
            new(Localizer["AppHomeYouHearAboutItFirstWithWhatItTakesTo"],
                [new FilmTitle(Localizer["AppHomeErrors"]), new FilmRow("Bug", Localizer["AppHomeCheckoutFailed"], Localizer["AppHomeAndroid15Version", "2.4"], Localizer["AppHomeUsers2", 3], New, Bad) { At = 0.4 }], Browser)
        ],

        "zero-downtime" =>
        [
            new(Localizer["AppHomeSaraIsInTheMiddleOfAChatOnVersion", "2.3"],
                [WhereSMyOrder, new FilmBubble(Localizer["AppHomeOnItsWayItArrivesOnFridayMorning"]) { At = 0.9 }], Phone)
            { Person = Sara, Label = Localizer["AppHomeVersion", "2.3"] },
            new(Localizer["AppHomeWhileVersionStartsNextToItTheDatabase", "2.4"],
                [
                    new FilmTitle(Localizer["AppHomeYourServer"]),
                    new FilmRow("Server", Localizer["AppHomeVersion", "2.3"], null, Localizer["AppHomeServing"], None, Good),
                    new FilmRow("Database", Localizer["AppHomeDatabase"], null, Localizer["AppHomeUpdated"], New, Good) { At = 0.6 },
                    new FilmRow("Server", Localizer["AppHomeVersion", "2.4"], null, Localizer["AppHomeReady"], New, Good) { At = 1.3 }
                ], Browser),
            new(Localizer["AppHomeAndHerChatReconnectsByItselfWithin"],
                [
                    WhereSMyOrder, new FilmBubble(Localizer["AppHomeOnItsWayItArrivesOnFridayMorning"]),
                    new FilmNote(Localizer["AppHomeUpdatedToVersion", "2.4"], Neutral) { At = 0.4 },
                    new FilmBubble(Localizer["AppHomeThanks"], true) { At = 1.1 }
                ], Phone)
            { Person = Sara, Label = Localizer["AppHomeVersion", "2.4"] }
        ],

        "health" =>
        [
            new(Localizer["AppHomeSelvaVexChecksEveryPartOfYourApp"],
                [new FilmTitle("yourapp.com"), new FilmStep(Locations), ..HealthOf(), new FilmNote(Localizer["AppHomeOnlyItsHealthNeverYourData"], Neutral) { At = 1.4 }], Browser)
            { Url = "platform.example/yourapp", Person = Emma },
            new(Localizer["AppHomeSeesTheMomentOneOfThemStopsAnswering"],
                [new FilmTitle("yourapp.com"), new FilmStep(Locations), ..HealthOf(true)], Browser) { Url = "platform.example/yourapp", Person = Emma },
            new(Localizer["AppHomeAndTellsYouWhatBrokeForYourUsersAnd"],
                [new FilmTitle("yourapp.com"), new FilmDone(Localizer["AppHomeEmailIsnTAnswering"], Bad, Localizer["AppHomeSince1002From3Regions"]), new FilmBanner("bit Fabric", Localizer["AppHomeYourappComSignInWithAnEmailedCodeIs"]) { At = 0.6 }], Phone) { Person = Emma }
        ],

        "email-delivery" =>
        [
            new(Localizer["AppHomeSelvaVexChecksYourEmailSSPFAndDMARC"],
                [new FilmTitle("yourapp.com"), new FilmStep("noreply@yourapp.com"), ..EmailDeliveryOf()], Browser)
            { Url = "platform.example/yourapp", Person = Emma },
            new(Localizer["AppHomeSeesTheMomentOneGoesMissing"],
                [new FilmTitle("yourapp.com"), new FilmStep("noreply@yourapp.com"), ..EmailDeliveryOf(true)], Browser)
            { Url = "platform.example/yourapp", Person = Emma },
            new(Localizer["AppHomeAndTellsYouBeforeYourCodesLandInSpam"],
                [new FilmTitle("yourapp.com"), new FilmDone(Localizer["AppHomeYourEmailsMayLandInSpam"], Bad, Localizer["AppHomeDMARCIsMissingOnYourappCom"]), new FilmBanner("bit Fabric", Localizer["AppHomeYourappComSignInCodesMayLandInSpam"]) { At = 0.6 }], Phone) { Person = Emma }
        ],

        "websites" =>
        [
            new(Localizer["AppHomeYourLandingPageBlogAndDocsWatchedWith"],
                [new FilmTitle("yourapp.com"), new FilmStep(Locations), ..WebsitesOf()], Browser)
            { Url = "platform.example/yourapp", Person = Emma },
            new(Localizer["AppHomeYourBlogStopsAnswering"],
                [new FilmTitle("yourapp.com"), new FilmStep(Locations), ..WebsitesOf(true)], Browser)
            { Url = "platform.example/yourapp", Person = Emma },
            new(Localizer["AppHomeAndYouHearWhatWentWrong"],
                [new FilmTitle("yourapp.com"), new FilmDone(Localizer["AppHomeYourBlogIsnTAnswering"], Bad, Localizer["AppHomeSince1002From3Regions"]), new FilmBanner("bit Fabric", Localizer["AppHomeBlogYourappComAnswers503ServiceUnavailable"]) { At = 0.6 }], Phone) { Person = Emma }
        ],

        "security-scan" =>
        ScanFilm(Localizer["AppHomeSecurity"], 45, 100, Localizer["AppHomeSelvaVexLooksAtYourLiveAppTheWay"],
        [
            ("PasswordField", Localizer["AppHomeTheDemoAdminSPasswordStillWorks"]),
            ("Code", Localizer["AppHomeYourAPISDocsAreOpenToEveryone"]),
            ("ShieldAlert", Localizer["AppHomeNoContentSecurityPolicy"])
        ], Localizer["AppHomeFixTheSecurityFindings"]),

        "performance-scan" =>
        ScanFilm(Localizer["AppHomePerformance"], 64, 98, Localizer["AppHomeSelvaVexTimesYourLiveAppSPagesAfter"],
        [
            ("Photo2", Localizer["AppHomeImagesAreBiggerThanTheyNeedToBe"]),
            ("SpeedHigh", Localizer["AppHomePagesArenTCached"]),
            ("Code", Localizer["AppHomeAScriptHoldsUpTheFirstPage"])
        ], Localizer["AppHomeFixThePerformanceFindings"]),

        "seo-scan" =>
        ScanFilm(Localizer["AppHomeSEO"], 82, 100, Localizer["AppHomeSelvaVexReadsYourLiveAppTheWay"],
        [
            ("Globe", Localizer["AppHomeGoogleSees3PagesEmpty"]),
            ("Copy", Localizer["AppHomeTwoPagesShareOneTitle"]),
            ("TextDocument", Localizer["AppHomeProductPagesHaveNoDescription"])
        ], Localizer["AppHomeFixTheSEOFindings"]),

        "accessibility-scan" =>
        ScanFilm(Localizer["Accessibility"], 76, 100, Localizer["AppHomeSelvaVexChecksThatEveryoneCanUse"],
        [
            ("Contrast", Localizer["AppHomeGreyPricesAreHardToRead"]),
            ("ButtonControl", Localizer["AppHomeAButtonHasNoNameForScreenReaders"]),
            ("Photo2", Localizer["AppHomeTwoImagesHaveNoDescription"])
        ], Localizer["AppHomeFixTheAccessibilityFindings"]),

        "status-page" =>
        [
            new(Localizer["AppHomeYourCustomersGetAStatusPageOnYourOwn"],
                [new FilmTitle(Localizer["AppHomeYourAppSStatus"]), new FilmNote(Localizer["AppHomeEverythingIsWorking"], Good), ..StatusOf()], Browser)
            { Url = "status.yourapp.com", Person = Noah },
            new(Localizer["AppHomeThatSaysWhatIsBrokenInTheirWordsThe"],
                [new FilmTitle(Localizer["AppHomeYourAppSStatus"]), new FilmNote(Localizer["AppHomeSignInWithEmailIsnTWorkingSMSAnd"], Bad), ..StatusOf(true)], Browser)
            { Url = "status.yourapp.com", Person = Noah },
            new(Localizer["AppHomeAndOnceItSBackHowReliableYouVeBeen"],
                [new FilmTitle(Localizer["AppHomeYourAppSStatus"]), new FilmNote(Localizer["AppHomeEverythingIsWorking"], Good), new FilmStat("99.96%", Localizer["AppHomeWorkingTheLast90Days"]) { At = 0.4 }, new FilmRow("Mail", Localizer["AppHomeSignInWithEmail"], Localizer["AppHomeFixedAt1041After39Minutes"], "✓", None, Good) { At = 0.9 }], Browser)
            { Url = "status.yourapp.com", Person = Noah }
        ],

        "alerts" =>
        [
            new(Localizer["AppHomeYourAppSEmailStopsAnswering"],
                [new FilmTitle("yourapp.com"), new FilmStep(Locations), ..HealthOf(true)], Browser)
            { Url = "platform.example/yourapp", Person = Emma },
            new(Localizer["AppHomeYourTeamHearsItInSlack"],
                [new FilmAppBar("# yourapp-alerts", Emma), new FilmRow("Heart", "bit Fabric", Localizer["AppHomeYourappComSignInWithAnEmailedCodeIs"], null, None, Neutral) { At = 0.3 },
                    new FilmButton(Localizer["AppHomeIMOnIt"], 1.3, Accent, true) { At = 0.6 }, new FilmNote(Localizer["AppHomeEmmaIsOnIt"], Good) { At = 1.6 }], Phone) { Label = "Slack", Person = Emma },
            new(Localizer["AppHomeAndInTeamsWhenItSOver"],
                [new FilmAppBar("Ops", Lucas), new FilmRow("Heart", "bit Fabric", Localizer["AppHomeEmailWorksAgainFixedAt1041After39"], "✓", None, Good) { At = 0.3 },
                    new FilmNote(Localizer["AppHomeAPromptForYourAIIsReady"], Neutral) { At = 0.9 }, new FilmBubble(Localizer["AppHomeWhyWasEmailDownFrom1002To1041"], true) { At = 1.3 }], Laptop) { Label = "Microsoft Teams", Person = Lucas }
        ],

        "agents" =>
        [
            new(Localizer["AppHomeUseGitHubCopilotClaudeOrGemini"],
                [new FilmChips(Agents), ..GiftCards], Editor),
            new(Localizer["AppHomeOrAModelRunningOnYourOwnComputer"],
                [new FilmChips(Agents, Agents.Length - 1), ..GiftCards], Editor)
        ],


        _ => throw new ArgumentOutOfRangeException(nameof(id), id, "This feature has no film.")
    };
}
