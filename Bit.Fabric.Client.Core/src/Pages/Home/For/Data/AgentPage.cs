/*
 * Holds one agent page's content, set through init properties; unset sections mostly default to
 * empty strings or arrays. SourceIds merges the sources of every section that carries them into
 * one array without duplicates.
 */
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

public sealed record AgentPage(string PagePath, string Name)
{
    /// <summary>
    /// Defaults to the PagePath constructor argument; an initializer can point Url elsewhere while
    /// PagePath keeps its value.
    /// </summary>
    public string Url { get; init; } = PagePath;

    public string PageTitle { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Lead { get; init; } = string.Empty;

    public string CardLine { get; init; } = string.Empty;

    public string CardIcon { get; init; } = "Robot";

    public string ProductUrl { get; init; }

    public CompareFact DoesWell { get; init; } = new(string.Empty, []);

    public string LinesTitle { get; init; } = string.Empty;

    public string LinesIntro { get; init; } = string.Empty;

    public AgentLine[] Lines { get; init; } = [];

    public CompareFact? ToolsNote { get; init; }

    public string SkillCall { get; init; }

    public CompareFact SkillLine { get; init; } = new(string.Empty, []);

    public AgentStep[] Steps { get; init; } = [];

    public AgentCost Cost { get; init; } = new(null, string.Empty, []);

    public (string Count, string Title, AgentModel[] Fine)? Models { get; init; }

    public CompareQuestion[] Questions { get; init; } = [];

    public string[] SourceIds
    {
        get
        {
            // Sections are concatenated in page order; a null ToolsNote or Models contributes an
            // empty list instead of throwing.
            var sources = DoesWell.Sources
                .Concat(Lines.SelectMany(line => line.Sources))
                .Concat(ToolsNote?.Sources ?? [])
                .Concat(SkillLine.Sources)
                .Concat(Steps.SelectMany(step => step.Sources))
                .Concat(Cost.Sources)
                .Concat(Models?.Fine.SelectMany(model => model.Sources) ?? [])
                .Concat(Questions.SelectMany(question => question.Sources));
            // Distinct keeps the first occurrence of each id, so an id cited twice stays at its
            // earliest section.
            return sources.Distinct().ToArray();
        }
    }
}
