using Bit.BlazorUI;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

public partial class AppHomeFeatureCard : AppComponentBase
{
    /// <summary>
    /// The markup reads Feature's members without null checks, so the card must always be given a
    /// feature.
    /// </summary>
    [Parameter, EditorRequired] public AppHomeFeature? Feature { get; set; }

    /// <summary>Raised when the info button asks to explain the feature.</summary>
    [Parameter] public EventCallback<AppHomeFeature> OnExplain { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Passed to BitText as the title's element, so a page can keep its heading levels in order.
    /// </summary>
    [Parameter] public string HeadingElement { get; set; } = "h3";

    /// <summary>Names the info action in the card's own terms, in the active language.</summary>
    private string InfoLabel => Feature switch
    {
        { Url: not null } => Localizer["AppHomeTryLive", Feature.Title],
        { Note: null } => Localizer["AppHomeSeeHowWorks", Feature.Title],
        _ => Localizer["AppHomeMoreAbout", Feature.Title]
    };
}
