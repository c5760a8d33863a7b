/*
 * Builds the "for" hub: the agent and model pages, the hub page with its questions, and a
 * comparison matrix over agents with the source ids it cites. Each call rebuilds pages from the
 * localizer. Matrix and SourceIds take already built pages, so the hub and matrix must exist
 * before their sources are gathered.
 */
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

public static class ForHub
{
    public static AgentPage[] Agents(IStringLocalizer<AppStrings> l)
    {
        return new[] { CopilotAgent.Build(l), CodexAgent.Build(l), ClaudeCodeAgent.Build(l), GeminiCliAgent.Build(l), AntigravityAgent.Build(l), CursorAgent.Build(l), JunieAgent.Build(l), DevinAgent.Build(l) };
    }

    public static AgentPage[] Models(IStringLocalizer<AppStrings> l)
    {
        return new[] { LocalModels.Build(l), ChineseModels.Build(l) };
    }

    public static AgentPage[] Pages(IStringLocalizer<AppStrings> l)
    {
        // Agents come before models in the result, each group in its own listed order.
        return [.. Agents(l), .. Models(l)];
    }

    public static AgentPage Build(IStringLocalizer<AppStrings> l)
    {
        var hub = new AgentPage("/for", l["ForHubName"])
        {
            PageTitle = l["ForHubPageTitle"],
            Description = l["ForHubDescription"],
            Title = l["ForHubTitle"],
            Lead = l["ForHubLead"],
            Questions =
            [
                new CompareQuestion(l["ForQuestionNotListed"], l["ForAnswerNotListed"], "AGENTSMD"),
                new CompareQuestion(l["ForQuestionWhich"], l["ForAnswerWhich"]),
                ForShared.Switch(l),
                ForShared.Sees(l)
            ]
        };

        return hub;
    }

    public static MatrixRow[] Matrix(IStringLocalizer<AppStrings> l, AgentPage[] agents)
    {
        return agents
            .Select(agent => new MatrixRow(
                agent,
                CellOf(agent, AgentLineKind.Instructions),
                CellOf(agent, AgentLineKind.Skills),
                agent.SkillCall is { } skillCall
                    ? new MatrixCell([ForShared.Call(skillCall, "ai-dlc")], null, agent.SkillLine.Sources)
                    : new MatrixCell([], l["ForCallByDescription"], agent.SkillLine.Sources),
                agent.Lines.Any(line => line.Kind == AgentLineKind.Tools) || agent.ToolsNote is null
                    ? CellOf(agent, AgentLineKind.Tools)
                    : new MatrixCell([], agent.ToolsNote.Text, agent.ToolsNote.Sources)))
            .ToArray();
    }

    public static string[] SourceIds(AgentPage hub, MatrixRow[] matrix)
    {
        return matrix
            .SelectMany(row => new[] { row.Instructions, row.Skills, row.Call, row.Tools })
            .SelectMany(cell => cell.Sources)
            .Concat(hub.Questions.SelectMany(question => question.Sources))
            .Distinct()
            .ToArray();
    }

    private static MatrixCell CellOf(AgentPage agent, AgentLineKind kind)
    {
        // Labels of the matching lines keep their order. Their sources are merged without repeats,
        // and Text stays null.
        var lines = agent.Lines.Where(line => line.Kind == kind).ToArray();
        return new MatrixCell(lines.Select(line => line.Label).ToArray(), null, lines.SelectMany(line => line.Sources).Distinct().ToArray());
    }

    public sealed record MatrixRow(AgentPage Agent, MatrixCell Instructions, MatrixCell Skills, MatrixCell Call, MatrixCell Tools);

    public sealed record MatrixCell(string[] Files, string? Text, string[] Sources);
}
