namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Carries the home page's tour to the layout, which hosts it, so the tour outlives a navigation;
/// and carries the tour's requests (show the hero, show the film) back to the page.
/// </summary>
public class HomeOnboardingService
{
    /// <summary>
    /// The tour component the layout hosts, or null when none is showing.
    /// </summary>
    public Type? HostType { get; private set; }

    public IDictionary<string, object?>? HostParameters { get; private set; }

    /// <summary>
    /// Whether the tour stands on its film step.
    /// </summary>
    public bool IsOnFilmStep { get; private set; }

    /// <summary>
    /// Set by the home page while it is shown; scrolls its hero into view.
    /// </summary>
    public Func<Task>? ShowHero { get; set; }

    public event Action? HostChanged;

    public event Action? FilmStepChanged;

    public void Show(Type hostType, IDictionary<string, object?> parameters)
    {
        HostType = hostType;
        HostParameters = parameters;
        HostChanged?.Invoke();
    }

    public void Hide()
    {
        HostType = null;
        HostParameters = null;
        IsOnFilmStep = false;
        HostChanged?.Invoke();
    }

    public void SetFilmStep(bool isOnFilmStep)
    {
        if (IsOnFilmStep == isOnFilmStep)
            return;

        IsOnFilmStep = isOnFilmStep;
        FilmStepChanged?.Invoke();
    }

    /// <summary>
    /// Does nothing when no home page is shown.
    /// </summary>
    public Task BringHeroIntoView() => ShowHero?.Invoke() ?? Task.CompletedTask;
}
