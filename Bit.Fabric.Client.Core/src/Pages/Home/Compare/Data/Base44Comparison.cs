/*
 * Assembles one competitor comparison page as a CompareSubject from localized strings and fixed
 * literals. Build resolves every resource key through the given localizer when it is called, so
 * each call yields text in that localizer's culture. The Fabric column, gaps, hosted questions and
 * cost sources come from CompareShared. The rows, slug, product link, move question and source
 * line belong to this competitor alone.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// Source of truth for the Base44 comparison.
/// </summary>
public static class Base44Comparison
{
    /// <summary>
    /// Each of the nine rows pairs a CompareTopic with one fact: the localized cell text plus the
    /// B44 source ids it rests on. For example, the Cost row cites B44-1 and B44-2. The competitor
    /// column gets only a name, so its Note and CompetitorId stay null. SourceLine is formatted
    /// with the localized CompareCheckedOnDate string as its argument, so the date lives in one
    /// resource that both comparisons read.
    /// </summary>
    public static CompareSubject Build(IStringLocalizer<AppStrings> l) => new(
        Slug: "/compare/base44",
        Name: "Base44")
    {
        PageTitle = l["CompareBase44PageTitle"],
        Description = l["CompareBase44Description"],
        Title = l["CompareBase44Title"],
        Answer = l["CompareBase44Answer"],
        CardLine = l["CompareBase44Card"],
        CardIcon = "BrowserTab",
        ProductUrl = "https://base44.com",
        TableTitle = l["CompareSideBySide"],
        Columns = new[] { new CompareColumn("Base44"), CompareShared.FabricColumn },
        Rows = new[]
        {
            CompareShared.Row(l, CompareTopic.DoesWell, CompareShared.F(
                l["CompareBase44DoesWell"],
                "B44-1", "B44-4", "B44-5")),

            CompareShared.Row(l, CompareTopic.DayOne, CompareShared.F(
                l["CompareBase44DayOne"],
                "B44-4")),

            CompareShared.Row(l, CompareTopic.Where, CompareShared.F(
                l["CompareBase44Where"],
                "B44-4", "B44-6")),

            CompareShared.Row(l, CompareTopic.StopPaying, CompareShared.F(
                l["CompareBase44StopPaying"],
                "B44-1")),

            CompareShared.Row(l, CompareTopic.Platforms, CompareShared.F(
                l["CompareBase44Platforms"],
                "B44-5")),

            CompareShared.Row(l, CompareTopic.Cost, CompareShared.F(
                l["CompareBase44Cost"],
                "B44-1", "B44-2")),

            CompareShared.Row(l, CompareTopic.Ai, CompareShared.F(
                l["CompareBase44Ai"],
                "B44-7")),

            CompareShared.Row(l, CompareTopic.GoingLive, CompareShared.F(
                l["CompareBase44GoingLive"],
                "B44-1")),

            CompareShared.Row(l, CompareTopic.Leaving, CompareShared.F(
                l["CompareBase44Leaving"],
                "B44-2", "B44-3"))
        },
        SourceLine = l["CompareBase44SourceLine", l["CompareCheckedOnDate"]],
        Gaps = CompareShared.HostedGaps(l),
        Questions = CompareShared.HostedQuestions(l,
            l["CompareBase44MoveQuestion"],
            l["CompareBase44MoveAnswer"]),
        CostSources = CompareShared.CostSources
    };
}
