/*
 * Builds the GitHub Copilot agent page, which has the most config lines here. Its five lines cover
 * AGENTS via the shared helper, .github/copilot-instructions.md, the .agents/skills/ and
 * .github/agents/ folders, and .vscode/mcp.json. It carries four questions: two Copilot-specific
 * ones on plans and models, followed by the shared Switch and Sees entries.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>
/// /for/github-copilot - specific: Copilot.
/// </summary>
public static class CopilotAgent
{
    /// <summary>
    /// Returns a new AgentPage per call. The AGENTS line and the copilot-instructions line both
    /// cite "VSC-INSTR". The .github/agents/ line is typed as a Skills line rather than
    /// Instructions. The setup step gives no fourth argument, unlike the Claude Code, Codex and
    /// Antigravity steps.
    /// </summary>
    public static AgentPage Build(IStringLocalizer<AppStrings> l) => new AgentPage("/for/github-copilot", "GitHub Copilot")
    {
        PageTitle = ForShared.PageTitle(l, "GitHub Copilot"),
        Description = l["ForCopilotDescription"],
        Title = ForShared.Title(l, "GitHub Copilot"),
        Lead = ForShared.Lead(l, "GitHub Copilot", l["ForCopilotLead"]),
        CardLine = l["ForCopilotCard"],
        CardIcon = "Robot",
        ProductUrl = "https://github.com/features/copilot",
        DoesWell = ForShared.F(l["ForCopilotDoesWell"], "GH-PLANS"),

        LinesTitle = ForShared.ReadsTitle(l, "GitHub Copilot"),
        LinesIntro = ForShared.ReadsIntro(l, "GitHub Copilot"),
        Lines = new[]
        {
            ForShared.AgentsMd(l, "VSC-INSTR"),
            new AgentLine(AgentLineKind.Instructions, ".github/copilot-instructions.md", l["ForLineCopilotInstructions"], new[] { "VSC-INSTR" }),
            ForShared.SkillsLine(l, ".agents/skills/", "GH-SKILLS"),
            new AgentLine(AgentLineKind.Skills, ".github/agents/", l["ForLineCopilotAgents"], new[] { "VSC-AGENTS" }),
            ForShared.ToolsLine(l, ".vscode/mcp.json", "VSC-MCP")
        },

        SkillCall = "/{0}",
        SkillLine = ForShared.F(l["ForCopilotSkillLine"], "VSC-SKILLS"),

        Steps = new[]
        {
            new AgentStep(l["ForCopilotStepTitle"], l["ForCopilotStepText"], new[] { "GH-SKILLS" }),
            ForShared.Ask(l, "/{0}")
        },

        Cost = new AgentCost(l["ForCopilotCostValue"], l["ForCopilotCostText"], new[] { "GH-PLANS" }),

        Questions = new[]
        {
            new CompareQuestion(l["ForCopilotQuestionPlan"], l["ForCopilotAnswerPlan"], new[] { "GH-PLANS", "GH-BYOK" }),
            new CompareQuestion(l["ForCopilotQuestionModels"], l["ForCopilotAnswerModels"], new[] { "VSC-MODELS", "GH-BYOK-VSC" }),
            ForShared.Switch(l),
            ForShared.Sees(l)
        }
    };
}
