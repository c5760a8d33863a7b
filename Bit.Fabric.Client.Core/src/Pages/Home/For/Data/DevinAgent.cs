/*
 * Builds the Devin Desktop agent page, served under the /for/windsurf route while every visible
 * name reads "Devin Desktop". Its two config lines, ToolsNote, SkillLine and DoesWell all cite the
 * single code "DV-CUSTOM". The Windsurf question pairs that code with "WS-MOVE".
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>
/// /for/windsurf - specific: Devin Desktop, kept at the old URL.
/// </summary>
public static class DevinAgent
{
    /// <summary>
    /// Returns a new AgentPage per call. PageTitle comes straight from a resource key rather than
    /// from ForShared.PageTitle as on the other agent pages, so changes to that helper do not reach
    /// this title. The cost is the only part that cites "DV-USAGE".
    /// </summary>
    public static AgentPage Build(IStringLocalizer<AppStrings> l) => new AgentPage("/for/windsurf", "Devin Desktop")
    {
        PageTitle = l["ForDevinPageTitle"],
        Description = l["ForDevinDescription"],
        Title = ForShared.Title(l, "Devin Desktop"),
        Lead = ForShared.Lead(l, "Devin Desktop", l["ForDevinLead"]),
        CardLine = l["ForDevinCard"],
        CardIcon = "LightningBolt",
        ProductUrl = "https://devin.ai/desktop",
        DoesWell = ForShared.F(l["ForDevinDoesWell"], "DV-CUSTOM"),

        LinesTitle = ForShared.ReadsTitle(l, "Devin Desktop"),
        LinesIntro = ForShared.ReadsIntro(l, "Devin Desktop"),
        Lines = new[]
        {
            ForShared.AgentsMd(l, "DV-CUSTOM"),
            ForShared.SkillsLine(l, ".agents/skills/", "DV-CUSTOM")
        },
        ToolsNote = ForShared.F(l["ForDevinTools"], "DV-CUSTOM"),

        SkillCall = "/{0}",
        SkillLine = ForShared.F(l["ForDevinSkillLine"], "DV-CUSTOM"),

        Steps = new[]
        {
            new AgentStep(l["ForDevinStepTitle"], l["ForDevinStepText"], new string[] { }),
            ForShared.Ask(l, "/{0}")
        },

        Cost = new AgentCost(l["ForDevinCostValue"], l["ForDevinCostText"], new[] { "DV-USAGE" }),

        Questions = new[]
        {
            new CompareQuestion(l["ForDevinQuestionWindsurf"], l["ForDevinAnswerWindsurf"], new[] { "WS-MOVE", "DV-CUSTOM" }),
            ForShared.Switch(l),
            ForShared.Sees(l)
        }
    };
}
