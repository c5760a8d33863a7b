/*
 * Assembles the /for/local-models page. Unlike the single-agent pages, its Lines list several
 * agents, each of kind Agent, rather than the files one agent reads. Its page title, lead and
 * lines heading come from page-specific keys rather than from the ForShared helpers that take an
 * agent name.
 */
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

public static class LocalModels
{
    public static AgentPage Build(IStringLocalizer<AppStrings> l)
    {
        // The display name is itself localized, unlike the fixed names on the other pages. .Value
        // takes the plain string out of the LocalizedString so it can be passed both as Name and
        // to ForShared.Title.
        var name = l["ForLocalName"].Value;

        // Two agent lines carry a launch command as Code, and the start step repeats the first of
        // them. No ProductUrl is set, the cost cites no sources, and the questions end with
        // ForShared.Switch without ForShared.Sees.
        return new AgentPage(PagePath: "/for/local-models", Name: name)
        {
            PageTitle = l["ForLocalPageTitle"],
            Description = l["ForLocalDescription"],
            Title = ForShared.Title(l, name),
            Lead = l["ForLocalLead"],
            CardLine = l["ForLocalCard"],
            CardIcon = "ThisPC",
            DoesWell = ForShared.F(l["ForLocalDoesWell"], ["OL-CC", "OL-CX", "VSC-MODELS"]),
            LinesTitle = l["ForLocalLinesTitle"],
            LinesIntro = l["ForLocalLinesIntro"],
            Lines =
            [
                new AgentLine(AgentLineKind.Agent, "GitHub Copilot", l["ForLocalLineCopilot"], ["VSC-MODELS", "LM-OAI", "GH-BYOK"]),
                new AgentLine(AgentLineKind.Agent, "Copilot CLI", l["ForLocalLineCopilotCli"], ["GH-CLI-BYOK"]),
                new AgentLine(AgentLineKind.Agent, "Claude Code", l["ForLocalLineClaude"], ["OL-CC"], "ollama launch claude"),
                new AgentLine(AgentLineKind.Agent, "Codex", l["ForLocalLineCodex"], ["OL-CX"], "ollama launch codex")
            ],
            SkillCall = "/{0}",
            SkillLine = ForShared.F(l["ForModelsSkillLine"], ["VSC-SKILLS", "CC-SKILLS", "CX-SKILLS"]),
            Steps =
            [
                new AgentStep(Title: l["ForLocalStepInstallTitle"], Text: l["ForLocalStepInstallText"], Sources: ["OL-CX"]),
                new AgentStep(Title: l["ForLocalStepStartTitle"], Text: l["ForLocalStepStartText"], Sources: ["OL-CC"], Code: "ollama launch claude"),
                ForShared.Ask(l, "/{0}")
            ],
            Cost = new AgentCost(l["ForLocalCostValue"], l["ForLocalCostText"]),
            Questions =
            [
                new CompareQuestion(l["ForLocalQuestionPrivate"], l["ForLocalAnswerPrivate"]),
                new CompareQuestion(l["ForLocalQuestionPlan"], l["ForLocalAnswerPlan"], Sources: ["GH-BYOK"]),
                ForShared.Switch(l)
            ]
        };
    }
}
