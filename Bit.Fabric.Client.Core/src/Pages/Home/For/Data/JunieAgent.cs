/*
 * Assembles the content record for the /for/junie page in the same way as the other agent
 * builders. Page-specific text comes from localizer keys, wording common to all agents comes from
 * ForShared helpers, and each cited claim carries ids that have entries in ForSources.All.
 */
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

public static class JunieAgent
{
    /// <summary>
    /// Builds its skills line directly with the ForLineSkillsTrusted text instead of through
    /// ForShared.SkillsLine, and passes the instructions line its sources by name. The first step
    /// has no Code, so unlike the "gemini" step on the other page, no command is shown.
    /// </summary>
    public static AgentPage Build(IStringLocalizer<AppStrings> l) => new(PagePath: "/for/junie", Name: "Junie")
        {
            PageTitle = ForShared.PageTitle(l, "Junie"),
            Description = l["ForJunieDescription"],
            Title = ForShared.Title(l, "Junie"),
            Lead = ForShared.Lead(l, "Junie", l["ForJunieLead"]),
            CardLine = l["ForJunieCard"],
            CardIcon = "Puzzle",
            ProductUrl = "https://www.jetbrains.com/junie/",
            DoesWell = ForShared.F(l["ForJunieDoesWell"], ["JN-SKILLS"]),
            LinesTitle = ForShared.ReadsTitle(l, "Junie"),
            LinesIntro = ForShared.ReadsIntro(l, "Junie"),
            Lines =
            [
                ForShared.AgentsMd(l, sources: ["JN-PLUGIN"]),
                new AgentLine(AgentLineKind.Skills, ".agents/skills/", l["ForLineSkillsTrusted"], ["JN-SKILLS"]),
                ForShared.ToolsLine(l, ".junie/mcp/mcp.json", ["JN-MCP"])
            ],
            SkillCall = "/{0}",
            SkillLine = ForShared.F(l["ForJunieSkillLine"], ["JN-SKILLS"]),
            Steps =
            [
                new AgentStep(Title: l["ForJunieStepTitle"], Text: l["ForJunieStepText"]),
                ForShared.Ask(l, "/{0}")
            ],
            Cost = new AgentCost(l["ForJunieCostValue"], l["ForJunieCostText"], Sources: ["JN-SKILLS"]),
            Questions =
            [
                new CompareQuestion(l["ForJunieQuestionModels"], l["ForJunieAnswerModels"], Sources: ["JN-LLM"]),
                ForShared.Switch(l),
                ForShared.Sees(l)
            ]
        };
}
