/*
 * Builds the comparison page for one hosted builder at /compare/replit, with a column for the
 * product beside CompareShared.FabricColumn. Every row passes null as its second fact, so only the
 * product's side is stated here, each with cited ids handed to CompareShared.F. The cited ids are
 * keys of CompareSources.All and include INC-7, which sits outside the REP- group. Gaps, questions
 * and cost sources come from CompareShared.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// Replit against Fabric.
/// </summary>
public static class ReplitComparison
{
    /// <summary>
    /// Called by HubComparison.Subjects, and builds a new subject on each call. The fixed product
    /// name is used both as the subject name and as the first column header.
    /// </summary>
    public static CompareSubject Build(IStringLocalizer<AppStrings> l)
    {
        // The rows follow the same topic order as the other single-product page, including
        // GoingLive. Cost cites four sources, REP-4, REP-1, REP-2 and REP-3, the most of any row
        // here.
        return new CompareSubject("/compare/replit", "Replit")
        {
            PageTitle = l["CompareReplitPageTitle"],
            Description = l["CompareReplitDescription"],
            Title = l["CompareReplitTitle"],
            Answer = l["CompareReplitAnswer"],
            CardLine = l["CompareReplitCard"],
            CardIcon = "BrowserTab",
            ProductUrl = "https://replit.com",
            TableTitle = l["CompareSideBySide"],
            Columns =
            [
                new("Replit", CompetitorId: null),
                CompareShared.FabricColumn
            ],
            Rows =
            [
                CompareShared.Row(l, CompareTopic.DoesWell,
                    CompareShared.F(l["CompareReplitDoesWell"], "INC-7", "REP-9", "REP-3"), null),
                CompareShared.Row(l, CompareTopic.DayOne,
                    CompareShared.F(l["CompareReplitDayOne"], "REP-7", "INC-7"), null),
                CompareShared.Row(l, CompareTopic.Where,
                    CompareShared.F(l["CompareReplitWhere"], "REP-7"), null),
                CompareShared.Row(l, CompareTopic.StopPaying,
                    CompareShared.F(l["CompareReplitStopPaying"], "REP-5", "REP-13", "REP-4"), null),
                CompareShared.Row(l, CompareTopic.Platforms,
                    CompareShared.F(l["CompareReplitPlatforms"], "REP-9"), null),
                CompareShared.Row(l, CompareTopic.Cost,
                    CompareShared.F(l["CompareReplitCost"], "REP-4", "REP-1", "REP-2", "REP-3"), null),
                CompareShared.Row(l, CompareTopic.Ai,
                    CompareShared.F(l["CompareReplitAi"], "REP-3"), null),
                CompareShared.Row(l, CompareTopic.GoingLive,
                    CompareShared.F(l["CompareReplitGoingLive"], "REP-7", "REP-8"), null),
                CompareShared.Row(l, CompareTopic.Leaving,
                    CompareShared.F(l["CompareReplitLeaving"], "REP-10", "REP-7"), null)
            ],
            SourceLine = l["CompareReplitSourceLine", l["CompareCheckedOnDate"]],
            Gaps = CompareShared.HostedGaps(l),
            Questions = CompareShared.HostedQuestions(l,
                l["CompareReplitMoveQuestion"], l["CompareReplitMoveAnswer"]),
            CostSources = CompareShared.CostSources
        };
    }
}
