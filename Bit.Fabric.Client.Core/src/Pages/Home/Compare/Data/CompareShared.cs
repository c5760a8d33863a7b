using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// Shared pieces for every Compare page. Row always builds two cells, the competitor's first and
/// ours second, so a page's cell order must match that. Both TopicLabel and Ours send any topic
/// they do not list to the Updates wording, so a new CompareTopic value shows Updates text until
/// each switch gets its own case. The Cost cell from Ours cites "AG-5", the same id as CostSources.
/// A page that uses both lists it once in SourceIds, because that list drops repeats.
/// </summary>
public static class CompareShared
{
    /// <summary>The day every number above was last checked against a source page.</summary>
    public static readonly DateOnly CheckedOn = new(2026, 11, 19);

    /// <summary>The pages behind what is said about us (the rates).</summary>
    public static readonly string[] CostSources = ["AG-5"];

    /// <summary>A cell's text with its own sources.</summary>
    public static CompareFact F(string text, params string[] sources) => new(text, sources);

    /// <summary>A shared row: theirs, then ours (the shared wording unless given).</summary>
    public static CompareRow Row(IStringLocalizer<AppStrings> l, CompareTopic topic, CompareFact theirs,
        CompareFact? ours = null) =>
        new(topic, [theirs, ours ?? Ours(l, topic)]);

    /// <summary>
    /// A getter, so each read makes a new column rather than sharing one instance. The name is a
    /// fixed string and does not go through the localizer, so it reads the same in every language.
    /// </summary>
    public static CompareColumn FabricColumn => new("bit Fabric");

    /// <summary>The row's label for a topic.</summary>
    public static string TopicLabel(IStringLocalizer<AppStrings> l, CompareTopic topic) => topic switch
    {
        CompareTopic.DoesWell => l[$"CompareTopicDoesWell"],
        CompareTopic.DayOne => l[$"CompareTopicDayOne"],
        CompareTopic.Where => l[$"CompareTopicWhere"],
        CompareTopic.StopPaying => l[$"CompareTopicStopPaying"],
        CompareTopic.Platforms => l[$"CompareTopicPlatforms"],
        CompareTopic.Cost => l[$"CompareTopicCost"],
        CompareTopic.Ai => l[$"CompareTopicAi"],
        CompareTopic.GoingLive => l[$"CompareTopicGoingLive"],
        CompareTopic.Security => l[$"CompareTopicSecurity"],
        CompareTopic.Leaving => l[$"CompareTopicLeaving"],
        CompareTopic.Terms => l[$"CompareTopicTerms"],
        _ /* CompareTopic.Updates */ => l[$"CompareTopicUpdates"],
    };

    /// <summary>Ours in each row.</summary>
    public static CompareFact Ours(IStringLocalizer<AppStrings> l, CompareTopic topic) => topic switch
    {
        CompareTopic.DoesWell => F(l["CompareOursDoesWell"]),
        CompareTopic.DayOne => F(l["CompareOursDayOne"]),
        CompareTopic.Where => F(l["CompareOursWhere"]),
        CompareTopic.StopPaying => F(l["CompareOursStopPaying"]),
        CompareTopic.Platforms => F(l["CompareOursPlatforms"]),
        CompareTopic.Cost => F(l["CompareOursCost"], "AG-5"),
        CompareTopic.Ai => F(l["CompareOursAi"]),
        CompareTopic.GoingLive => F(l["CompareOursGoingLive"]),
        CompareTopic.Security => F(l["CompareOursSecurity"]),
        CompareTopic.Leaving => F(l["CompareOursLeaving"]),
        CompareTopic.Terms => F(l["CompareOursTerms"]),
        _ /* CompareTopic.Updates */ => F(l["CompareOursUpdates"]),
    };

    /// <summary>What the hosted pages cannot see.</summary>
    public static AppHomeTile[] HostedGaps(IStringLocalizer<AppStrings> l) =>
    [
        new("BrowserTab", l["CompareGapPreviewTitle"], l["CompareGapPreviewText"]),
        new("Download", l["CompareGapInstallTitle"], l["CompareGapInstallText"]),
        new("Server", l["CompareGapServerTitle"], l["CompareGapServerText"]),
    ];

    /// <summary>The snippet adds page code.</summary>
    public static AppHomeTile StackGap(IStringLocalizer<AppStrings> l) =>
        new("Code", l["CompareGapStackTitle"], l["CompareGapStackText"]);

    /// <summary>
    /// Uses the same "Download" icon as the install tile in HostedGaps. A page that shows both gets
    /// two tiles with one icon, told apart only by their localized titles and texts.
    /// </summary>
    public static AppHomeTile MoreInstallGap(IStringLocalizer<AppStrings> l) =>
        new("Download", l["CompareGapMoreInstallTitle"], l["CompareGapMoreInstallText"]);

    /// <summary>“Which AI?” is the same question on every Compare page.</summary>
    public static CompareQuestion WhichAi(IStringLocalizer<AppStrings> l) =>
        new(l["CompareQuestionWhichAi"], l["CompareAnswerWhichAi"], ["AG-10"]);

    /// <summary>The same question on every hosted page.</summary>
    public static CompareQuestion AfterBeta(IStringLocalizer<AppStrings> l) =>
        new(l["CompareQuestionAfterBeta"], l["CompareAnswerAfterBeta"], []);

    /// <summary>“Who hosts?” says the same on every hosted page.</summary>
    public static CompareQuestion Hosting(IStringLocalizer<AppStrings> l) =>
        new(l["CompareQuestionHosting"], l["CompareAnswerHosting"], []);

    /// <summary>“Who replaced us?”: the same question on every hosted page.</summary>
    public static CompareQuestion ReplaceAgent(IStringLocalizer<AppStrings> l) =>
        new(l["CompareQuestionReplaceAgent"], l["CompareAnswerReplaceAgent"], []);

    /// <summary>“Cheaper?” is its own question, with its own answer (see <see cref="Hosting"/>).</summary>
    public static CompareQuestion Cheaper(IStringLocalizer<AppStrings> l) =>
        new(l["CompareQuestionCheaper"], l["CompareAnswerCheaper"], []);

    /// <summary>Every hosted page's questions: the page's own move question first, then the shared ones.</summary>
    public static CompareQuestion[] HostedQuestions(IStringLocalizer<AppStrings> l, string moveQuestion,
        string moveAnswer) => [new CompareQuestion(moveQuestion, moveAnswer, []), Cheaper(l), Hosting(l), WhichAi(l), AfterBeta(l)];
}
