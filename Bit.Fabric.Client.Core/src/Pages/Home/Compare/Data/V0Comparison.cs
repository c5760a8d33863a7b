/*
 * Supplies the data for the comparison page at "/compare/v0" in the same CompareSubject shape as
 * the other comparison builders. It has nine topic rows, a product link, and gaps and questions
 * taken from the hosted-product helpers in CompareShared. Only the move question and its answer
 * are specific to this page.
 */
using Bit.Fabric.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// Stateless; the single member creates everything on demand.
/// </summary>
public static class V0Comparison
{
    /// <summary>
    /// Expression-bodied, so each call builds a new subject. The subject name doubles as the first
    /// column header. Every row passes one or two extra strings to F. HostedQuestions receives the
    /// page-specific question and answer alongside the localizer.
    /// </summary>
    public static CompareSubject Build(IStringLocalizer<AppStrings> l) => new("/compare/v0", "v0")
    {
        PageTitle = l["CompareV0PageTitle"],
        Description = l["CompareV0Description"],
        Title = l["CompareV0Title"],
        Answer = l["CompareV0Answer"],
        CardLine = l["CompareV0Card"],
        CardIcon = "BrowserTab",
        ProductUrl = "https://v0.app",
        TableTitle = l["CompareSideBySide"],

        Columns =
        [
            new CompareColumn("v0"),
            CompareShared.FabricColumn
        ],

        Rows =
        [
            CompareShared.Row(l, CompareTopic.DoesWell, CompareShared.F(l["CompareV0DoesWell"], "V0-2")),
            CompareShared.Row(l, CompareTopic.DayOne, CompareShared.F(l["CompareV0DayOne"], "V0-2")),
            CompareShared.Row(l, CompareTopic.Where, CompareShared.F(l["CompareV0Where"], "V0-2")),
            CompareShared.Row(l, CompareTopic.StopPaying, CompareShared.F(l["CompareV0StopPaying"], "V0-2")),
            CompareShared.Row(l, CompareTopic.Platforms, CompareShared.F(l["CompareV0Platforms"], "V0-2")),
            CompareShared.Row(l, CompareTopic.Cost, CompareShared.F(l["CompareV0Cost"], "V0-1", "V0-2")),
            CompareShared.Row(l, CompareTopic.Ai, CompareShared.F(l["CompareV0Ai"], "V0-1")),
            CompareShared.Row(l, CompareTopic.GoingLive, CompareShared.F(l["CompareV0GoingLive"], "V0-2")),
            CompareShared.Row(l, CompareTopic.Leaving, CompareShared.F(l["CompareV0Leaving"], "V0-2"))
        ],

        SourceLine = l["CompareV0SourceLine", l["CompareCheckedOnDate"]],

        Gaps = CompareShared.HostedGaps(l),

        Questions = CompareShared.HostedQuestions(
            l,
            l["CompareV0MoveQuestion"],
            l["CompareV0MoveAnswer"]),

        CostSources = CompareShared.CostSources
    };
}
