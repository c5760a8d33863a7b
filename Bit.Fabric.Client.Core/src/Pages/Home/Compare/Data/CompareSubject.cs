using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>One competitor we compare ourselves against.</summary>
/// <param name="Url">The competitor's page.</param>
/// <param name="Name">The competitor, and the page’s heading.</param>
public sealed record CompareSubject(string Slug, string Name)
{
    /// <summary>The competitor's page.</summary>
    public string Url { get; init; } = Slug;

    /// <summary>The competitor, and the page’s heading.</summary>
    public string Name { get; init; } = Name;

    /// <summary>The page's title.</summary>
    public string PageTitle { get; init; } = string.Empty;

    /// <summary>The page's description.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>The card's title.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The answer it gives.</summary>
    public string Answer { get; init; } = string.Empty;

    /// <summary>The card's line of text.</summary>
    public string CardLine { get; init; } = string.Empty;

    /// <summary>The card’s icon, as <see cref="AppHomeTile"/> names it.</summary>
    public string CardIcon { get; init; } = "Table";

    /// <summary>For the “Who replaced us?” card.</summary>
    public bool LeadsToAgents { get; init; }

    /// <summary>The product's URL.</summary>
    public string ProductUrl { get; init; }

    /// <summary>The comparison table’s heading; empty until the page has one.</summary>
    public string TableTitle { get; init; } = string.Empty;

    /// <summary>The named plans, in order.</summary>
    public CompareColumn[] Columns { get; init; } = Array.Empty<CompareColumn>();

    /// <summary>The rows, in order.</summary>
    public CompareRow[] Rows { get; init; } = Array.Empty<CompareRow>();

    /// <summary>The lead-in to the sources list.</summary>
    public string SourceLine { get; init; } = string.Empty;

    /// <summary>What the comparison cannot see.</summary>
    public AppHomeTile[] Gaps { get; init; } = Array.Empty<AppHomeTile>();

    /// <summary>Extra heading content, where one competitor needs more than the shared sections.</summary>
    public (string Title, string Text, AppHomeTile[] Tiles)? Extra { get; init; }

    /// <summary>The “What about …?” questions and their answers.</summary>
    public CompareQuestion[] Questions { get; init; } = Array.Empty<CompareQuestion>();

    /// <summary>The pages behind what is said about us in those cells and questions (the rates).</summary>
    public string[] CostSources { get; init; } = Array.Empty<string>();

    /// <summary>Every source this page uses, without repeats.</summary>
    public string[] SourceIds =>
        [.. Rows.SelectMany(row => row.Cells).SelectMany(cell => cell.Sources)
                .Concat(CostSources)
                .Concat(Questions.SelectMany(question => question.Sources))
                .Distinct()];
}
