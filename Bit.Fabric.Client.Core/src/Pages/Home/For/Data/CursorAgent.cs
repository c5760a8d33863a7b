/*
 * Builds the Cursor agent page from localized strings with three config lines: AGENTS via the
 * shared helper, the .agents/skills/ folder, and .cursor/mcp.json through the tools helper. Skill
 * calls use "/{0}" in both SkillCall and the shared ask step.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>
/// /for/cursor - specific: Cursor.
/// </summary>
public static class CursorAgent
{
    /// <summary>
    /// Creates a new page per call, and its setup step passes an empty code array and no fourth
    /// argument. "CU-PRICING" is cited three times, by DoesWell, Cost and the models question, so
    /// renaming that code means editing all three.
    /// </summary>
    public static AgentPage Build(IStringLocalizer<AppStrings> l) => new AgentPage("/for/cursor", "Cursor")
    {
        PageTitle = ForShared.PageTitle(l, "Cursor"),
        Description = l["ForCursorDescription"],
        Title = ForShared.Title(l, "Cursor"),
        Lead = ForShared.Lead(l, "Cursor", l["ForCursorLead"]),
        CardLine = l["ForCursorCard"],
        CardIcon = "Edit",
        ProductUrl = "https://cursor.com/",
        DoesWell = ForShared.F(l["ForCursorDoesWell"], "CU-PRICING"),

        LinesTitle = ForShared.ReadsTitle(l, "Cursor"),
        LinesIntro = ForShared.ReadsIntro(l, "Cursor"),
        Lines = new[]
        {
            ForShared.AgentsMd(l, "CU-RULES"),
            ForShared.SkillsLine(l, ".agents/skills/", "CU-SKILLS"),
            ForShared.ToolsLine(l, ".cursor/mcp.json", "CU-MCP")
        },

        SkillCall = "/{0}",
        SkillLine = ForShared.F(l["ForCursorSkillLine"], "CU-SKILLS"),

        Steps = new[]
        {
            new AgentStep(l["ForCursorStepTitle"], l["ForCursorStepText"], new string[] { }),
            ForShared.Ask(l, "/{0}")
        },

        Cost = new AgentCost(l["ForCursorCostValue"], l["ForCursorCostText"], new[] { "CU-PRICING" }),

        Questions = new[]
        {
            new CompareQuestion(l["ForCursorQuestionModels"], l["ForCursorAnswerModels"], new[] { "CU-PRICING" }),
            ForShared.Switch(l),
            ForShared.Sees(l)
        }
    };
}
