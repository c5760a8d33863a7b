/*
 * Builds the Codex agent page from localized strings, listing AGENTS via the shared helper, the
 * .agents/skills/ folder, and .codex/config.toml as a Tools line. It is the only page here whose
 * skill pattern is "${0}" instead of "/{0}", and it uses that pattern in both SkillCall and the
 * shared ask step.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>
/// /for/codex - specific: OpenAI Codex.
/// </summary>
public static class CodexAgent
{
    /// <summary>
    /// Creates a new page on each call. The SkillCall string and the pattern handed to
    /// ForShared.Ask must be changed together, or the two will disagree. The setup step cites
    /// "CX-CONFIG", the same code as the config.toml line.
    /// </summary>
    public static AgentPage Build(IStringLocalizer<AppStrings> l) => new AgentPage("/for/codex", "Codex")
    {
        PageTitle = ForShared.PageTitle(l, "Codex"),
        Description = l["ForCodexDescription"],
        Title = ForShared.Title(l, "Codex"),
        Lead = ForShared.Lead(l, "Codex", l["ForCodexLead"]),
        CardLine = l["ForCodexCard"],
        CardIcon = "Code",
        ProductUrl = "https://openai.com/codex/",
        DoesWell = ForShared.F(l["ForCodexDoesWell"], "CX-PRICING"),

        LinesTitle = ForShared.ReadsTitle(l, "Codex"),
        LinesIntro = ForShared.ReadsIntro(l, "Codex"),
        Lines = new[]
        {
            ForShared.AgentsMd(l, "CX-AGENTS"),
            ForShared.SkillsLine(l, ".agents/skills/", "CX-SKILLS"),
            new AgentLine(AgentLineKind.Tools, ".codex/config.toml", l["ForLineCodexConfig"], new[] { "CX-CONFIG" })
        },

        SkillCall = "${0}",
        SkillLine = ForShared.F(l["ForCodexSkillLine"], "CX-SKILLS"),

        Steps = new[]
        {
            new AgentStep(l["ForCodexStepTitle"], l["ForCodexStepText"], new[] { "CX-CONFIG" }, "codex"),
            ForShared.Ask(l, "${0}")
        },

        Cost = new AgentCost(l["ForCodexCostValue"], l["ForCodexCostText"], new[] { "CX-PRICING" }),

        Questions = new[]
        {
            new CompareQuestion(l["ForCodexQuestionLocal"], l["ForCodexAnswerLocal"], new[] { "OL-CX" }),
            ForShared.Switch(l),
            ForShared.Sees(l)
        }
    };
}
