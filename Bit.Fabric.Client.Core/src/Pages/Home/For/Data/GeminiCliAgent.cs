/*
 * Assembles the content record for the /for/gemini-cli page from localized strings, fixed file
 * paths and source ids found in ForSources.All. Page-specific text is read from the localizer by
 * key. Shared wording, such as the titles, lead, reads section and closing questions, comes from
 * ForShared helpers that receive the display name, so pages built this way are worded alike.
 */
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

public static class GeminiCliAgent
{
    /// <summary>
    /// Returns a new record on each call, so every text reflects the localizer's culture at that
    /// moment. The .gemini/commands/ entry is listed with kind Skills beside the skills folder.
    /// SkillCall and the Ask step both use "/{0}".
    /// </summary>
    public static AgentPage Build(IStringLocalizer<AppStrings> l) => new(PagePath: "/for/gemini-cli", Name: "Gemini CLI")
        {
            PageTitle = ForShared.PageTitle(l, "Gemini CLI"),
            Description = l["ForGeminiDescription"],
            Title = ForShared.Title(l, "Gemini CLI"),
            Lead = ForShared.Lead(l, "Gemini CLI", l["ForGeminiLead"]),
            CardLine = l["ForGeminiCard"],
            CardIcon = "Flow",
            ProductUrl = "https://geminicli.com/",
            DoesWell = ForShared.F(l["ForGeminiDoesWell"], ["GEM-MOVE"]),
            LinesTitle = ForShared.ReadsTitle(l, "Gemini CLI"),
            LinesIntro = ForShared.ReadsIntro(l, "Gemini CLI"),
            Lines =
            [
                new AgentLine(AgentLineKind.Instructions, "GEMINI.md", l["ForLineGeminiMd"], ["GEM-MD"]),
                ForShared.SkillsLine(l, ".agents/skills/", ["GEM-SKILLS"]),
                new AgentLine(AgentLineKind.Skills, ".gemini/commands/", l["ForLineGeminiCommands"], ["GEM-CMD"]),
                ForShared.ToolsLine(l, ".gemini/settings.json", ["GEM-MCP"])
            ],
            SkillCall = "/{0}",
            SkillLine = ForShared.F(l["ForGeminiSkillLine"], ["GEM-CMD"]),
            Steps =
            [
                new AgentStep(Title: l["ForGeminiStepTitle"], Text: l["ForGeminiStepText"], Code: "gemini"),
                ForShared.Ask(l, "/{0}")
            ],
            Cost = new AgentCost(l["ForGeminiCostValue"], l["ForGeminiCostText"], Sources: ["GEM-MOVE"]),
            Questions =
            [
                new CompareQuestion(l["ForGeminiQuestionAccount"], l["ForGeminiAnswerAccount"], Sources: ["GEM-MOVE"]),
                ForShared.Switch(l),
                ForShared.Sees(l)
            ]
        };
}
