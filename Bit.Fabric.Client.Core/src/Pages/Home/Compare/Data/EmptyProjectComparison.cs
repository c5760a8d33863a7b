/*
 * Builds the page data for starting a project with an agent in an empty folder. The result is one
 * CompareSubject with two columns: the case itself and CompareShared.FabricColumn. All text comes
 * from the supplied IStringLocalizer. Each row is made by CompareShared.Row for one CompareTopic,
 * and each cell's text and cited ids are wrapped by CompareShared.F. The ids cited here, AG-1,
 * AG-5, AG-8 and INC-4, are keys of CompareSources.All.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// The subject for a project started with an agent in a folder, compared side by side with
/// the product for that case alone.
/// </summary>
public static class EmptyProjectComparison
{
    /// <summary>
    /// Returns a new subject on each call, with no caching. The strings are therefore looked up
    /// again each time, through whatever culture the localizer resolves.
    /// </summary>
    public static CompareSubject Build(IStringLocalizer<AppStrings> l)
    {
        // Read once and reused as both the subject's name and the first column header, so the two
        // always show the same text.
        var theCase = l["AppHomeCompareEmptyProject"].Value;

        // Most rows pass null as the last argument. StopPaying and Ai instead pass a second fact
        // from the keys ending in "Ours". The source line's string takes the checked-on date
        // string as its format argument. The tokens question cites AG-1 directly, while the other
        // questions come ready-made from CompareShared.
        return new CompareSubject("/compare/empty-project", theCase)
        {
            PageTitle = l["CompareEmptyPageTitle"],
            Description = l["CompareEmptyDescription"],
            Title = l["CompareEmptyTitle"],
            Answer = l["CompareEmptyAnswer"],
            CardLine = l["CompareEmptyCard"],
            CardIcon = "NewFolder",
            LeadsToAgents = true,
            TableTitle = l["CompareSideBySide"],
            Columns =
            [
                new(theCase, CompetitorId: null),
                CompareShared.FabricColumn
            ],
            Rows =
            [
                CompareShared.Row(l, CompareTopic.DoesWell,
                    CompareShared.F(l["CompareEmptyDoesWell"]), null),
                CompareShared.Row(l, CompareTopic.DayOne,
                    CompareShared.F(l["CompareEmptyDayOne"]), null),
                CompareShared.Row(l, CompareTopic.Where,
                    CompareShared.F(l["CompareEmptyWhere"]), null),
                CompareShared.Row(l, CompareTopic.StopPaying,
                    CompareShared.F(l["CompareEmptyStopPaying"]),
                    CompareShared.F(l["CompareEmptyStopPayingOurs"])),
                CompareShared.Row(l, CompareTopic.Platforms,
                    CompareShared.F(l["CompareEmptyPlatforms"]), null),
                CompareShared.Row(l, CompareTopic.Cost,
                    CompareShared.F(l["CompareEmptyCost"], "AG-5", "AG-1", "AG-8"), null),
                CompareShared.Row(l, CompareTopic.Ai,
                    CompareShared.F(l["CompareEmptyAi"]),
                    CompareShared.F(l["CompareEmptyAiOurs"])),
                CompareShared.Row(l, CompareTopic.Security,
                    CompareShared.F(l["CompareEmptySecurity"], "INC-4"), null),
                CompareShared.Row(l, CompareTopic.Updates,
                    CompareShared.F(l["CompareEmptyUpdates"]), null),
                CompareShared.Row(l, CompareTopic.Leaving,
                    CompareShared.F(l["CompareEmptyLeaving"]), null)
            ],
            SourceLine = l["CompareEmptySourceLine", l["CompareCheckedOnDate"]],
            Gaps = [CompareShared.StackGap(l), CompareShared.MoreInstallGap(l)],
            Questions =
            [
                CompareShared.ReplaceAgent(l),
                new(l["CompareQuestionChangeAnything"], l["CompareAnswerChangeAnything"]),
                new(l["CompareQuestionTokens"], l["CompareAnswerTokens"], "AG-1"),
                CompareShared.WhichAi(l),
                CompareShared.AfterBeta(l)
            ],
            CostSources = CompareShared.CostSources
        };
    }
}
