/*
 * Gives each text key a constant whose value is its own name, taken with nameof, so the constant,
 * nameof of the constant and the literal name all give the same key string; the keys are listed in
 * ordinal order of name, with the AppHome ones first.
 */
namespace Bit.Fabric.Shared.Resources;

/// <summary>
/// Keys of the page texts (titles, descriptions, hero lines), kept in AppStrings.resx; read through
/// IStringLocalizer&lt;AppStrings&gt;, e.g. Localizer[nameof(AppResources.HomePageTitle)].
/// </summary>
public class AppResources
{
    /// <summary>
    /// Because each value comes from nameof, renaming a constant also changes the key it looks up,
    /// so the matching entry in AppStrings.resx has to be renamed with it or the localizer finds no
    /// entry. Since these are const, an assembly compiled against an old name keeps the old string
    /// until that assembly is rebuilt.
    /// </summary>
    public const string AppHomeAFastWebsiteSearchEnginesLove = nameof(AppHomeAFastWebsiteSearchEnginesLove);
    /// <summary>
    /// The AppHomeAnswer keys and the AppHomeQuestion keys share the same four endings: AISeesCode,
    /// BuiltOn, Developer and Mac.
    /// </summary>
    public const string AppHomeAnswerAISeesCode = nameof(AppHomeAnswerAISeesCode);
    public const string AppHomeAnswerBuiltOn = nameof(AppHomeAnswerBuiltOn);
    public const string AppHomeAnswerDeveloper = nameof(AppHomeAnswerDeveloper);
    public const string AppHomeAnswerMac = nameof(AppHomeAnswerMac);
    /// <summary>
    /// Several prefixes come as an Intro key and a Title key: Compare, Cost, DayOne, IfWeStop and
    /// Own. The ordering keeps each such pair next to each other.
    /// </summary>
    public const string AppHomeCompareIntro = nameof(AppHomeCompareIntro);
    public const string AppHomeCompareTitle = nameof(AppHomeCompareTitle);
    public const string AppHomeCompareYourCode = nameof(AppHomeCompareYourCode);
    public const string AppHomeCompareYourUsers = nameof(AppHomeCompareYourUsers);
    public const string AppHomeCostIntro = nameof(AppHomeCostIntro);
    public const string AppHomeCostMinimum = nameof(AppHomeCostMinimum);
    public const string AppHomeCostOptimized = nameof(AppHomeCostOptimized);
    public const string AppHomeCostTitle = nameof(AppHomeCostTitle);
    /// <summary>
    /// When a key has a twin with Text appended, the plain name sorts first and sits directly above
    /// its twin. This holds here and for DayOneIdentity, DayOneLanguages, HowAnswer, HowBuild,
    /// HowDeploy, HowPaste, OwnAI and OwnKeys.
    /// </summary>
    public const string AppHomeDayOneAssistant = nameof(AppHomeDayOneAssistant);
    public const string AppHomeDayOneAssistantText = nameof(AppHomeDayOneAssistantText);
    public const string AppHomeDayOneIdentity = nameof(AppHomeDayOneIdentity);
    public const string AppHomeDayOneIdentityText = nameof(AppHomeDayOneIdentityText);
    public const string AppHomeDayOneIntro = nameof(AppHomeDayOneIntro);
    public const string AppHomeDayOneLanguages = nameof(AppHomeDayOneLanguages);
    public const string AppHomeDayOneLanguagesText = nameof(AppHomeDayOneLanguagesText);
    public const string AppHomeDayOneTenantsText = nameof(AppHomeDayOneTenantsText);
    public const string AppHomeDayOneTitle = nameof(AppHomeDayOneTitle);
    public const string AppHomeFinalText = nameof(AppHomeFinalText);
    public const string AppHomeFinalTitle = nameof(AppHomeFinalTitle);
    /// <summary>
    /// The ordering is ordinal, not case-insensitive: AppHomeGDPRFriendly comes before
    /// AppHomeGetStarted because the capital D sorts before the lowercase e.
    /// </summary>
    public const string AppHomeGDPRFriendly = nameof(AppHomeGDPRFriendly);
    public const string AppHomeGetStarted = nameof(AppHomeGetStarted);
    public const string AppHomeHeroLead = nameof(AppHomeHeroLead);
    public const string AppHomeHowAnswer = nameof(AppHomeHowAnswer);
    public const string AppHomeHowAnswerText = nameof(AppHomeHowAnswerText);
    public const string AppHomeHowBuild = nameof(AppHomeHowBuild);
    public const string AppHomeHowBuildText = nameof(AppHomeHowBuildText);
    public const string AppHomeHowDeploy = nameof(AppHomeHowDeploy);
    public const string AppHomeHowDeployText = nameof(AppHomeHowDeployText);
    public const string AppHomeHowPaste = nameof(AppHomeHowPaste);
    public const string AppHomeHowPasteText = nameof(AppHomeHowPasteText);
    public const string AppHomeHowSigned = nameof(AppHomeHowSigned);
    public const string AppHomeHowTitle = nameof(AppHomeHowTitle);
    public const string AppHomeIfWeStopIntro = nameof(AppHomeIfWeStopIntro);
    public const string AppHomeIfWeStopTitle = nameof(AppHomeIfWeStopTitle);
    public const string AppHomeItKeepsWorkingWithoutAConnectionAnd = nameof(AppHomeItKeepsWorkingWithoutAConnectionAnd);
    public const string AppHomeManyCompaniesOneApp = nameof(AppHomeManyCompaniesOneApp);
    public const string AppHomeNumbersLabel = nameof(AppHomeNumbersLabel);
    public const string AppHomeOwnAI = nameof(AppHomeOwnAI);
    public const string AppHomeOwnAIText = nameof(AppHomeOwnAIText);
    public const string AppHomeOwnCodeText = nameof(AppHomeOwnCodeText);
    public const string AppHomeOwnIntro = nameof(AppHomeOwnIntro);
    public const string AppHomeOwnKeys = nameof(AppHomeOwnKeys);
    public const string AppHomeOwnKeysText = nameof(AppHomeOwnKeysText);
    public const string AppHomeOwnLine = nameof(AppHomeOwnLine);
    public const string AppHomeOwnTitle = nameof(AppHomeOwnTitle);
    public const string AppHomeOwnUsersText = nameof(AppHomeOwnUsersText);
    public const string AppHomePagesThatOpenFastAndAreReadyFor = nameof(AppHomePagesThatOpenFastAndAreReadyFor);
    public const string AppHomePrivacyFirst = nameof(AppHomePrivacyFirst);
    public const string AppHomeQuestionAISeesCode = nameof(AppHomeQuestionAISeesCode);
    public const string AppHomeQuestionBuiltOn = nameof(AppHomeQuestionBuiltOn);
    public const string AppHomeQuestionDeveloper = nameof(AppHomeQuestionDeveloper);
    public const string AppHomeQuestionMac = nameof(AppHomeQuestionMac);
    public const string AppHomeSeeCli = nameof(AppHomeSeeCli);
    public const string AppHomeSeeCompare = nameof(AppHomeSeeCompare);
    public const string AppHomeSeeDayOne = nameof(AppHomeSeeDayOne);
    public const string AppHomeSeeDayOneTitle = nameof(AppHomeSeeDayOneTitle);
    public const string AppHomeSeeEverythingAProjectStartsWith = nameof(AppHomeSeeEverythingAProjectStartsWith);
    public const string AppHomeSeePricing = nameof(AppHomeSeePricing);
    public const string AppHomeSeeTrust = nameof(AppHomeSeeTrust);
    public const string AppHomeSelvaVexIsBuiltOnNorleTecOpenOn = nameof(AppHomeSelvaVexIsBuiltOnNorleTecOpenOn);
    public const string AppHomeStartingIsFree = nameof(AppHomeStartingIsFree);
    public const string AppHomeTheBackOfficeForYouAndYourTeamInThe = nameof(AppHomeTheBackOfficeForYouAndYourTeamInThe);
    public const string AppHomeUpgradesAreYours = nameof(AppHomeUpgradesAreYours);
    public const string AppHomeUsersChooseWhatTheyAllowDownload = nameof(AppHomeUsersChooseWhatTheyAllowDownload);
    public const string AppHomeWhatWeAdd = nameof(AppHomeWhatWeAdd);
    public const string AppHomeWorksOffline = nameof(AppHomeWorksOffline);
    public const string AppHomeYouOwnItAll = nameof(AppHomeYouOwnItAll);
    /// <summary>
    /// The keys without the AppHome prefix follow all the AppHome ones, since in ordinal order the
    /// A sorts before C, D, F, H and N.
    /// </summary>
    public const string CostLink = nameof(CostLink);
    public const string DescriptionMetaTagValue = nameof(DescriptionMetaTagValue);
    public const string ForSeeEveryAgent = nameof(ForSeeEveryAgent);
    public const string HomePageTitle = nameof(HomePageTitle);
    public const string NewProjectHelpGeneralTitle = nameof(NewProjectHelpGeneralTitle);
    public const string NewProjectSummaryLiveDashboard = nameof(NewProjectSummaryLiveDashboard);
}
