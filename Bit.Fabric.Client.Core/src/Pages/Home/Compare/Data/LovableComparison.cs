/*
 * Builds the comparison page for one hosted builder at /compare/lovable, pairing a column for the
 * product with CompareShared.FabricColumn. Every row passes null as its second fact, so only the
 * product's side is written here. That side is one localized string plus the cited LOV- ids, all
 * of them keys of CompareSources.All. The gaps, questions and cost sources come from
 * CompareShared, and HostedQuestions receives this page's own question and answer about moving
 * over.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// Lovable against Fabric. Every "theirs" line is a fact read from Lovable's own pages, each one linked.
/// </summary>
public static class LovableComparison
{
    /// <summary>
    /// Called by HubComparison.Subjects. It returns a new subject on each call. The product name is
    /// a fixed string, not localized, and serves as both the subject name and the column header.
    /// </summary>
    public static CompareSubject Build(IStringLocalizer<AppStrings> l)
    {
        // ProductUrl is set here, while the empty-project and hub subjects leave it unset. Where a
        // fact cites several ids, such as Cost with LOV-1, LOV-7 and LOV-14, they are passed in
        // the order written.
        return new CompareSubject("/compare/lovable", "Lovable")
        {
            PageTitle = l["CompareLovablePageTitle"],
            Description = l["CompareLovableDescription"],
            Title = l["CompareLovableTitle"],
            Answer = l["CompareLovableAnswer"],
            CardLine = l["CompareLovableCard"],
            CardIcon = "BrowserTab",
            ProductUrl = "https://lovable.dev",
            TableTitle = l["CompareSideBySide"],
            Columns =
            [
                new("Lovable", CompetitorId: null),
                CompareShared.FabricColumn
            ],
            Rows =
            [
                CompareShared.Row(l, CompareTopic.DoesWell,
                    CompareShared.F(l["CompareLovableDoesWell"], "LOV-1", "LOV-4", "LOV-7"), null),
                CompareShared.Row(l, CompareTopic.DayOne,
                    CompareShared.F(l["CompareLovableDayOne"], "LOV-7"), null),
                CompareShared.Row(l, CompareTopic.Where,
                    CompareShared.F(l["CompareLovableWhere"], "LOV-7", "LOV-5"), null),
                CompareShared.Row(l, CompareTopic.StopPaying,
                    CompareShared.F(l["CompareLovableStopPaying"], "LOV-3"), null),
                CompareShared.Row(l, CompareTopic.Platforms,
                    CompareShared.F(l["CompareLovablePlatforms"], "LOV-9"), null),
                CompareShared.Row(l, CompareTopic.Cost,
                    CompareShared.F(l["CompareLovableCost"], "LOV-1", "LOV-7", "LOV-14"), null),
                CompareShared.Row(l, CompareTopic.Ai,
                    CompareShared.F(l["CompareLovableAi"], "LOV-14", "LOV-5"), null),
                CompareShared.Row(l, CompareTopic.GoingLive,
                    CompareShared.F(l["CompareLovableGoingLive"], "LOV-1", "LOV-14"), null),
                CompareShared.Row(l, CompareTopic.Leaving,
                    CompareShared.F(l["CompareLovableLeaving"], "LOV-4", "LOV-5"), null)
            ],
            SourceLine = l["CompareLovableSourceLine", l["CompareCheckedOnDate"]],
            Gaps = CompareShared.HostedGaps(l),
            Questions = CompareShared.HostedQuestions(l,
                l["CompareLovableMoveQuestion"], l["CompareLovableMoveAnswer"]),
            CostSources = CompareShared.CostSources
        };
    }
}
