using Bit.Fabric.Client.Core.Components.Pages.Identity.Components;
using Bit.Fabric.Client.Films.Components;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

public partial class AppHomeFilmDialog : AppComponentBase
{
    /// <summary>
    /// A non-null value opens the modal; a note takes precedence over a film when both exist.
    /// </summary>
    [Parameter] public AppHomeFeature? Playing { get; set; }

    /// <summary>The feature's film, opened in a modal.</summary>
    [Parameter] public Type? FilmType { get; set; }

    /// <summary>Whether the dialog runs during onboarding: docked at the bottom, without auto focus or focus trap.</summary>
    [Parameter] public bool IsOnboarding { get; set; }

    /// <summary>
    /// Raised from the modal, the note view and the film, so all three close the dialog the same
    /// way.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Only closing is reported; the modal's open state follows Playing alone, so the parent must
    /// clear Playing when OnClose fires.
    /// </summary>
    private async Task Changed(bool isOpen)
    {
        if (!isOpen)
            await Close();
    }

    private Task Close()
        => OnClose.InvokeAsync();

    /// <summary>The parameters handed to the film component.</summary>
    private Dictionary<string, object?> FilmParameters(AppHomeFeature feature)
        => new()
        {
            ["Title"] = feature.Title,
            ["Scenes"] = new AppHomeFilms(Localizer).Of(feature.Id),
            ["Logo"] = SignInLogo.Fragment,
            ["OnClose"] = EventCallback.Factory.Create(this, Close)
        };
}
