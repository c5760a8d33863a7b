/*
 * Builds the Antigravity agent page from localized strings, passing the product name into the
 * ForShared helpers for its titles and lead. It lists two config lines and describes tools in
 * ToolsNote instead of a tools line. SkillCall is null, which matches the null given to the shared
 * ask step.
 */
using Microsoft.Extensions.Localization;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>
/// /for/antigravity - specific: Antigravity.
/// </summary>
public static class AntigravityAgent
{
    /// <summary>
    /// Creates a fresh AgentPage on each call and reads every string through the localizer at that
    /// moment, so the culture current at the call decides the text. The name "Antigravity" appears
    /// in the constructor and in five helper calls, and all of them must be renamed together.
    /// </summary>
    public static AgentPage Build(IStringLocalizer<AppStrings> l) => new AgentPage("/for/antigravity", "Antigravity")
    {
        PageTitle = ForShared.PageTitle(l, "Antigravity"),
        Description = l["ForAntigravityDescription"],
        Title = ForShared.Title(l, "Antigravity"),
        Lead = ForShared.Lead(l, "Antigravity", l["ForAntigravityLead"]),
        CardLine = l["ForAntigravityCard"],
        CardIcon = "Rocket",
        ProductUrl = "https://antigravity.google/",
        DoesWell = ForShared.F(l["ForAntigravityDoesWell"], "AGY-PRICING"),

        LinesTitle = ForShared.ReadsTitle(l, "Antigravity"),
        LinesIntro = ForShared.ReadsIntro(l, "Antigravity"),
        Lines = new[]
        {
            ForShared.AgentsMd(l, "AGY-RULES"),
            ForShared.SkillsLine(l, ".agents/skills/", "AGY-SKILLS")
        },
        ToolsNote = ForShared.F(l["ForAntigravityTools"], "AGY-MCP"),

        SkillCall = null,
        SkillLine = ForShared.F(l["ForAntigravitySkillLine"], "AGY-SKILLS"),

        Steps = new[]
        {
            new AgentStep(l["ForAntigravityStepTitle"], l["ForAntigravityStepText"], new[] { "AGY-CLI" }, "agy"),
            ForShared.Ask(l, null)
        },

        Cost = new AgentCost(l["ForAntigravityCostValue"], l["ForAntigravityCostText"], new[] { "AGY-PRICING" }),

        Questions = new[]
        {
            new CompareQuestion(l["ForAntigravityQuestionGemini"], l["ForAntigravityAnswerGemini"], new[] { "AGY-RULES", "GEM-MOVE" }),
            ForShared.Switch(l),
            ForShared.Sees(l)
        }
    };
}
