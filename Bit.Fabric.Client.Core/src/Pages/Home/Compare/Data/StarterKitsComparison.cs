/*
 * Builds the starter-kit comparison page as one CompareSubject. It holds the page text, a
 * two-column table whose second column is the shared Fabric column, eight topic rows, an extra
 * tile section, gaps, questions and cost sources. Every visible string is looked up through the
 * given localizer when Build runs, so the text follows whatever culture that localizer resolves.
 * Pieces reused across comparison pages come from CompareShared.
 */
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
using Bit.Fabric.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// Stateless holder; all data is created inside Build, so nothing is shared between calls except
/// what CompareShared returns.
/// </summary>
public static class StarterKitsComparison
{
    /// <summary>
    /// Returns a new CompareSubject on each call with no caching, so callers get fresh localized
    /// text every time.
    /// </summary>
    public static CompareSubject Build(IStringLocalizer<AppStrings> l)
    {
        // Read once as a plain string because it is used twice, as the subject's second
        // constructor argument and as the first column's header; keeping one value means the two
        // can never differ.
        var kitUsers = l["CompareColumnKit"].Value;

        // Each row pairs a CompareTopic with CompareShared.F, given the row text plus zero to
        // three extra strings. For example, DayOne and Where pass none, and Cost passes three.
        // SourceLine uses the localizer's argument overload, so the checked-on date text is
        // inserted into the source-line format. Unlike the hosted comparison, this page sets
        // LeadsToAgents and builds its own gaps, questions and Extra tiles.
        return new CompareSubject("/compare/starter-kits", kitUsers)
        {
            PageTitle = l["CompareKitsPageTitle"],
            Description = l["CompareKitsDescription"],
            Title = l["CompareKitsTitle"],
            Answer = l["CompareKitsAnswer"],
            CardLine = l["CompareKitsCard"],
            CardIcon = "Package",
            LeadsToAgents = true,
            TableTitle = l["CompareSideBySide"],

            Columns =
            [
                new CompareColumn(kitUsers, "ShipFast, Makerkit, supastarter"),
                CompareShared.FabricColumn
            ],

            Rows =
            [
                CompareShared.Row(l, CompareTopic.DoesWell, CompareShared.F(l["CompareKitsDoesWell"], "KIT-1", "KIT-2", "KIT-3")),
                CompareShared.Row(l, CompareTopic.DayOne, CompareShared.F(l["CompareKitsDayOne"])),
                CompareShared.Row(l, CompareTopic.Where, CompareShared.F(l["CompareKitsWhere"])),
                CompareShared.Row(l, CompareTopic.StopPaying, CompareShared.F(l["CompareKitsStopPaying"], "KIT-1")),
                CompareShared.Row(l, CompareTopic.Cost, CompareShared.F(l["CompareKitsCost"], "KIT-1", "KIT-2", "KIT-3")),
                CompareShared.Row(l, CompareTopic.Terms, CompareShared.F(l["CompareKitsTerms"], "KIT-1", "KIT-2", "KIT-3")),
                CompareShared.Row(l, CompareTopic.Updates, CompareShared.F(l["CompareKitsUpdates"], "KIT-1", "KIT-2", "KIT-3")),
                CompareShared.Row(l, CompareTopic.Ai, CompareShared.F(l["CompareKitsAi"], "KIT-2"))
            ],

            SourceLine = l["CompareKitsSourceLine", l["CompareCheckedOnDate"]],

            Extra = (
                l["CompareKitsMoreTitle"],
                l["CompareKitsMoreIntro"],
                new[]
                {
                    new AppHomeTile("Design", l["CompareKitsMoreDesignTitle"], l["CompareKitsMoreDesignText"]),
                    new AppHomeTile("People", l["CompareKitsMoreTeamTitle"], l["CompareKitsMoreTeamText"]),
                    new AppHomeTile("Rocket", l["CompareKitsMoreDeployTitle"], l["CompareKitsMoreDeployText"]),
                    new AppHomeTile("Sync", l["CompareKitsMoreUpgradesTitle"], l["CompareKitsMoreUpgradesText"]),
                    new AppHomeTile("Health", l["CompareKitsMoreWatchedTitle"], l["CompareKitsMoreWatchedText"])
                }
            ),

            Gaps =
            [
                CompareShared.StackGap(l),
                CompareShared.MoreInstallGap(l)
            ],

            Questions =
            [
                new CompareQuestion(l["CompareQuestionIsKit"], l["CompareAnswerIsKit"]),
                new CompareQuestion(l["CompareQuestionNewVersions"], l["CompareAnswerNewVersions"]),
                CompareShared.WhichAi(l),
                CompareShared.AfterBeta(l)
            ],

            CostSources = CompareShared.CostSources
        };
    }
}
