/*
 * Gathers the seven comparison subjects and builds the /compare hub. The hub sets three kinds of
 * alternative against CompareShared.FabricColumn. Subjects calls each page builder with the same
 * localizer, in a fixed order; the hub itself is not in that list. The hub table has four columns,
 * and the private Hub helper turns three facts per topic into a row. That row's fourth cell is
 * CompareShared.Ours for the same topic, so every row has one cell per column.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// The seven subjects, and the hub rendered at /compare.
/// </summary>
public static class HubComparison
{
    /// <summary>
    /// Returns a new array on each call, in the order written here. Every builder runs again on
    /// each call, so each call yields fresh subjects rather than shared instances.
    /// </summary>
    public static CompareSubject[] Subjects(IStringLocalizer<AppStrings> l)
    {
        return [LovableComparison.Build(l), BoltComparison.Build(l), Base44Comparison.Build(l),
                ReplitComparison.Build(l), V0Comparison.Build(l), EmptyProjectComparison.Build(l),
                StarterKitsComparison.Build(l)];
    }

    /// <summary>
    /// Builds the hub page itself. Unlike the per-product pages, it sets no CardLine, CardIcon or
    /// ProductUrl.
    /// </summary>
    public static CompareSubject Build(IStringLocalizer<AppStrings> l)
    {
        // The first and third columns pass a list of product names as the second argument, where
        // the single-product pages pass CompetitorId: null. Only seven topics appear here: Ai,
        // Security, GoingLive and Updates, which the other pages use, are left out. The first
        // column's facts cite ids from several product prefixes at once.
        return new CompareSubject("/compare", l["Compare"])
        {
            PageTitle = l["CompareHubPageTitle"],
            Description = l["CompareHubDescription"],
            Title = l["CompareHubTitle"],
            Answer = l["CompareHubAnswer"],
            TableTitle = l["CompareHubTableTitle"],
            Columns =
            [
                new(l["AppHomeCompareHostedBuilder"], "Lovable, Bolt, Base44, Replit, v0"),
                new(l["AppHomeCompareEmptyProject"], CompetitorId: null),
                new(l["CompareColumnKit"], "ShipFast, Makerkit, supastarter"),
                CompareShared.FabricColumn
            ],
            Rows =
            [
                Hub(l, CompareTopic.DoesWell,
                    CompareShared.F(l["CompareHubHostedDoesWell"], "LOV-7", "BOLT-5", "REP-7"),
                    CompareShared.F(l["CompareHubEmptyDoesWell"]),
                    CompareShared.F(l["CompareHubKitDoesWell"], "KIT-1", "KIT-2", "KIT-3")),
                Hub(l, CompareTopic.DayOne,
                    CompareShared.F(l["CompareHubHostedDayOne"], "LOV-7", "BOLT-5"),
                    CompareShared.F(l["CompareHubEmptyDayOne"]),
                    CompareShared.F(l["CompareHubKitDayOne"])),
                Hub(l, CompareTopic.Where,
                    CompareShared.F(l["CompareHubHostedWhere"], "LOV-4", "BOLT-7", "B44-2", "REP-10", "V0-2"),
                    CompareShared.F(l["CompareHubEmptyWhere"]),
                    CompareShared.F(l["CompareHubKitWhere"])),
                Hub(l, CompareTopic.StopPaying,
                    CompareShared.F(l["CompareHubHostedStopPaying"], "LOV-3"),
                    CompareShared.F(l["CompareHubEmptyStopPaying"]),
                    CompareShared.F(l["CompareHubKitStopPaying"], "KIT-1")),
                Hub(l, CompareTopic.Platforms,
                    CompareShared.F(l["CompareHubHostedPlatforms"], "BOLT-6", "REP-9", "B44-5", "LOV-9", "V0-2"),
                    CompareShared.F(l["CompareHubEmptyPlatforms"]),
                    CompareShared.F(l["CompareHubKitPlatforms"])),
                Hub(l, CompareTopic.Cost,
                    CompareShared.F(l["CompareHubHostedCost"], "B44-1", "V0-1", "LOV-7"),
                    CompareShared.F(l["CompareHubEmptyCost"], "AG-5"),
                    CompareShared.F(l["CompareHubKitCost"], "KIT-1", "KIT-3")),
                Hub(l, CompareTopic.Leaving,
                    CompareShared.F(l["CompareHubHostedLeaving"], "LOV-5", "BOLT-5", "B44-3"),
                    CompareShared.F(l["CompareHubEmptyLeaving"]),
                    CompareShared.F(l["CompareHubKitLeaving"]))
            ],
            SourceLine = l["CompareHubSourceLine", l["CompareCheckedOnDate"]],
            Gaps = CompareShared.HostedGaps(l),
            Questions =
            [
                new(l["CompareQuestionWhichOne"], l["CompareAnswerWhichOne"]),
                CompareShared.ReplaceAgent(l),
                CompareShared.WhichAi(l),
                CompareShared.AfterBeta(l)
            ],
            CostSources = CompareShared.CostSources
        };
    }

    /// <summary>
    /// The fact arguments must be given in the same order as the Columns above: hosted, empty, kit.
    /// Their position in the array is the only thing tying a fact to a column.
    /// </summary>
    private static CompareRow Hub(IStringLocalizer<AppStrings> l, CompareTopic topic,
        CompareFact hosted, CompareFact empty, CompareFact kit)
    {
        // Ours is looked up by topic, so the last cell of every hub row comes from CompareShared
        // and is not written in this file.
        return new(topic, [hosted, empty, kit, CompareShared.Ours(l, topic)]);
    }
}
