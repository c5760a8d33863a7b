/*
 * Builds the comparison subject for a second competitor in the same shape as the other builder. It
 * uses the same nine topics in the same order, the same side-by-side title key, shared Fabric
 * column, hosted gaps and cost sources. Its own CompareBolt keys, slug, product link and BOLT
 * source ids fill the rest. The localizer is the only input, and every other value is a literal or
 * a shared member.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// Source of truth for the Bolt comparison.
/// Facts carry their source ids in <see cref="CompareFact.Sources"/>; the
/// single source line carries the checked-on date.
/// </summary>
public static class BoltComparison
{
    /// <summary>
    /// Fact source ids are neither sorted nor unique across rows. DoesWell lists BOLT-6, BOLT-7 and
    /// BOLT-2 in that order, and BOLT-4 backs three rows: Where, StopPaying and GoingLive. The
    /// competitor column carries only its name, leaving Note and CompetitorId null. The move
    /// question and answer are the only per-competitor arguments passed to HostedQuestions. The
    /// source line takes the shared checked-on date string as its format argument.
    /// </summary>
    public static CompareSubject Build(IStringLocalizer<AppStrings> l) => new(
        Slug: "/compare/bolt",
        Name: "Bolt")
    {
        PageTitle = l["CompareBoltPageTitle"],
        Description = l["CompareBoltDescription"],
        Title = l["CompareBoltTitle"],
        Answer = l["CompareBoltAnswer"],
        CardLine = l["CompareBoltCard"],
        CardIcon = "BrowserTab",
        ProductUrl = "https://bolt.new",
        TableTitle = l["CompareSideBySide"],
        Columns = new[] { new CompareColumn("Bolt"), CompareShared.FabricColumn },
        Rows = new[]
        {
            CompareShared.Row(l, CompareTopic.DoesWell, CompareShared.F(
                l["CompareBoltDoesWell"],
                "BOLT-6", "BOLT-7", "BOLT-2")),

            CompareShared.Row(l, CompareTopic.DayOne, CompareShared.F(
                l["CompareBoltDayOne"],
                "BOLT-5")),

            CompareShared.Row(l, CompareTopic.Where, CompareShared.F(
                l["CompareBoltWhere"],
                "BOLT-4", "BOLT-5")),

            CompareShared.Row(l, CompareTopic.StopPaying, CompareShared.F(
                l["CompareBoltStopPaying"],
                "BOLT-2", "BOLT-4")),

            CompareShared.Row(l, CompareTopic.Platforms, CompareShared.F(
                l["CompareBoltPlatforms"],
                "BOLT-6")),

            CompareShared.Row(l, CompareTopic.Cost, CompareShared.F(
                l["CompareBoltCost"],
                "BOLT-1", "BOLT-2")),

            CompareShared.Row(l, CompareTopic.Ai, CompareShared.F(
                l["CompareBoltAi"],
                "BOLT-2")),

            CompareShared.Row(l, CompareTopic.GoingLive, CompareShared.F(
                l["CompareBoltGoingLive"],
                "BOLT-4", "BOLT-1")),

            CompareShared.Row(l, CompareTopic.Leaving, CompareShared.F(
                l["CompareBoltLeaving"],
                "BOLT-7", "BOLT-5"))
        },
        SourceLine = l["CompareBoltSourceLine", l["CompareCheckedOnDate"]],
        Gaps = CompareShared.HostedGaps(l),
        Questions = CompareShared.HostedQuestions(l,
            l["CompareBoltMoveQuestion"],
            l["CompareBoltMoveAnswer"]),
        CostSources = CompareShared.CostSources
    };
}
