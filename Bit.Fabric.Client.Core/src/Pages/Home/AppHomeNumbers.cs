using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

/// <summary>
/// The figures the home page shows in place of a metrics bar, each paired with its localized label.
/// </summary>
public static class AppHomeNumbers
{
    public const string GitHubUrl = "https://source.example/project";
    public const string AdminPanelDemoUrl = "https://demo.example/";
    public const string GitHubStars = "1.4K";
    public const string Contributors = "120+";
    public const string Downloads = "10M+";
    public const string ImprovementsAMonth = "500+";

    /// <summary>
    /// Returns a new array on each call, in display order: stars, contributors, downloads,
    /// improvements. Each label is looked up through the given localizer, so the figures stay fixed
    /// while the words follow the current culture.
    /// </summary>
    public static (string Value, string Label)[] Of(IStringLocalizer<AppStrings> localizer) =>
    [
        (GitHubStars, localizer[nameof(AppStrings.AppHomeGitHubStars)]),
        (Contributors, localizer[nameof(AppStrings.AppHomeContributors)]),
        (Downloads, localizer[nameof(AppStrings.AppHomeDownloads)]),
        (ImprovementsAMonth, localizer[nameof(AppStrings.AppHomeImprovementsAMonth)])
    ];
}
