/*
 * Builds the Claude Code agent page from localized strings, with four config lines: CLAUDE.md, the
 * .claude/skills/ folder, .mcp.json through the shared tools helper, and .claude/settings.json
 * marked as a Tools line. Skill calls use the "/{0}" pattern in both SkillCall and the shared ask
 * step.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>
/// /for/claude-code - specific: Claude Code.
/// </summary>
public static class ClaudeCodeAgent
{
    /// <summary>
    /// Returns a new AgentPage per call. The first step passes an empty code array but still gives
    /// "claude" as its fourth argument. The models question cites six codes, one more than the
    /// Chinese models page uses for Claude Code. Under string.Format, "/{0}" with a skill named
    /// review would read "/review".
    /// </summary>
    public static AgentPage Build(IStringLocalizer<AppStrings> l) => new AgentPage("/for/claude-code", "Claude Code")
    {
        PageTitle = ForShared.PageTitle(l, "Claude Code"),
        Description = l["ForClaudeDescription"],
        Title = ForShared.Title(l, "Claude Code"),
        Lead = ForShared.Lead(l, "Claude Code", l["ForClaudeLead"]),
        CardLine = l["ForClaudeCard"],
        CardIcon = "ChatBot",
        ProductUrl = "https://claude.com/product/claude-code",
        DoesWell = ForShared.F(l["ForClaudeDoesWell"], "CC-DOCS"),

        LinesTitle = ForShared.ReadsTitle(l, "Claude Code"),
        LinesIntro = ForShared.ReadsIntro(l, "Claude Code"),
        Lines = new[]
        {
            new AgentLine(AgentLineKind.Instructions, "CLAUDE.md", l["ForLineClaudeMd"], new[] { "CC-MEM" }),
            new AgentLine(AgentLineKind.Skills, ".claude/skills/", l["ForLineClaudeSkills"], new[] { "CC-SKILLS" }),
            ForShared.ToolsLine(l, ".mcp.json", "CC-MCP"),
            new AgentLine(AgentLineKind.Tools, ".claude/settings.json", l["ForLineClaudeSettings"], new[] { "CC-DIR" })
        },

        SkillCall = "/{0}",
        SkillLine = ForShared.F(l["ForClaudeSkillLine"], "CC-SKILLS"),

        Steps = new[]
        {
            new AgentStep(l["ForClaudeStepTitle"], l["ForClaudeStepText"], new string[] { }, "claude"),
            ForShared.Ask(l, "/{0}")
        },

        Cost = new AgentCost(l["ForClaudeCostValue"], l["ForClaudeCostText"], new[] { "CL-PRICING" }),

        Questions = new[]
        {
            new CompareQuestion(l["ForClaudeQuestionModels"], l["ForClaudeAnswerModels"], new[] { "DS-CC", "KIMI-CC", "ALI-CC", "ZAI-PLAN", "MM-CC", "OL-CC" }),
            ForShared.Switch(l),
            ForShared.Sees(l)
        }
    };
}
