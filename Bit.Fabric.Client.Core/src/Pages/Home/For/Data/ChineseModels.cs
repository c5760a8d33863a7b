/*
 * Builds the Chinese models page. Unlike the single-agent pages, it takes its display name from
 * the localizer and lists other agents (Copilot, Copilot CLI, Claude Code, OpenRouter) as its
 * lines. It also fills Models, a tuple of a title, an intro and an array of five AgentModel
 * entries. It uses "/{0}" both as SkillCall and in the shared ask step. PageTitle and Lead come
 * straight from resource keys rather than from the ForShared helpers that the agent pages use.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>
/// /for/chinese-models - the Chinese models available to a developer agent.
/// </summary>
public static class ChineseModels
{
    /// <summary>
    /// Each call re-reads the localizer and returns a new page. The two-argument AgentCost and the
    /// first CompareQuestion use shorter constructor forms with no code array. Three AgentModel
    /// entries pass null for their value, so the model list has to tolerate a missing value.
    /// </summary>
    public static AgentPage Build(IStringLocalizer<AppStrings> l)
    {
        // .Value takes the plain string out of the LocalizedString, so the same text serves as the
        // constructor's display name and as the Title helper's argument.
        var name = l["ForChineseName"].Value;
        return new AgentPage("/for/chinese-models", name)
        {
            PageTitle = l["ForChinesePageTitle"],
            Description = l["ForChineseDescription"],
            Title = ForShared.Title(l, name),
            Lead = l["ForChineseLead"],
            CardLine = l["ForChineseCard"],
            CardIcon = "Globe",
            DoesWell = ForShared.F(l["ForChineseDoesWell"], "DS-CC", "ALI-CC", "KIMI-CC", "ZAI-PLAN", "MM-CC"),

            LinesTitle = l["ForChineseLinesTitle"],
            LinesIntro = l["ForChineseLinesIntro"],
            Lines = new[]
            {
                new AgentLine(AgentLineKind.Agent, "GitHub Copilot", l["ForChineseLineCopilot"], new[] { "VSC-MODELS", "GH-BYOK" }),
                new AgentLine(AgentLineKind.Agent, "Copilot CLI", l["ForChineseLineCopilotCli"], new[] { "GH-CLI-BYOK" }),
                new AgentLine(AgentLineKind.Agent, "Claude Code", l["ForChineseLineClaude"], new[] { "DS-CC", "ALI-CC", "KIMI-CC", "ZAI-PLAN", "MM-CC" }),
                new AgentLine(AgentLineKind.Agent, "OpenRouter", l["ForChineseLineOpenRouter"], new[] { "OR-MODELS", "GH-BYOK-VSC" })
            },

            SkillCall = "/{0}",
            SkillLine = ForShared.F(l["ForModelsSkillLine"], "VSC-SKILLS", "CC-SKILLS", "CX-SKILLS"),

            Steps = new[]
            {
                new AgentStep(l["ForChineseStepKeyTitle"], l["ForChineseStepKeyText"], new[] { "OR-MODELS" }),
                new AgentStep(l["ForChineseStepAddTitle"], l["ForChineseStepAddText"], new[] { "VSC-MODELS" }),
                ForShared.Ask(l, "/{0}")
            },

            Cost = new AgentCost(l["ForChineseCostValue"], l["ForChineseCostText"]),

            Models = (l["ForChineseModelsTitle"], l["ForChineseModelsIntro"], new[]
            {
                new AgentModel("DeepSeek", "DeepSeek", l["ForChineseDeepSeekValue"], l["ForChineseDeepSeekText"], "DS-PRICE"),
                new AgentModel("GLM", "Z.ai", l["ForChineseGlmValue"], l["ForChineseGlmText"], "ZAI-PLAN"),
                new AgentModel("Qwen", "Alibaba Cloud", null, l["ForChineseQwenText"], "ALI-CC"),
                new AgentModel("Kimi", "Moonshot AI", null, l["ForChineseKimiText"], "KIMI-CC"),
                new AgentModel("MiniMax", "MiniMax", null, l["ForChineseMiniMaxText"], "MM-CC")
            }),

            Questions = new[]
            {
                new CompareQuestion(l["ForChineseQuestionWho"], l["ForChineseAnswerWho"]),
                new CompareQuestion(l["ForChineseQuestionPlan"], l["ForChineseAnswerPlan"], new[] { "GH-BYOK", "GH-BYOK-VSC" }),
                new CompareQuestion(l["ForChineseQuestionMix"], l["ForChineseAnswerMix"], new[] { "VSC-MODELS" }),
                ForShared.Switch(l)
            }
        };
    }
}
