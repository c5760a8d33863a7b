using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;
using Microsoft.AspNetCore.Components.Web;
using Bit.Bonboarding;
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Films.Components;

/// <summary>
/// Renders the onboarding tour and reports whether its focus is on the film step. This
/// component owns the tour session itself: it starts once, navigates every step's route,
/// and reports whether the current step guides people through the film, so
/// whichever surface renders the hero can present it until done.
/// </summary>
public partial class AppHomeOnboarding : FilmComponentBase
{
    public const string Id = "home-onboarding";
    public const int Version = 1;
    public const string StorageKey = "bit-bonboarding:home-onboarding";

    private const string FilmStep = "films";
    private const string WhyAnchor = "home-why";
    private const string FilmDialog = ".ah-film";
    private const string HeroActions = ".ah-actions";

    [AutoInject] private IServiceProvider services = default!;
    [AutoInject] private NavigationManager navigationManager = default!;

    private IBonboardingTourSession? session;
    private bool isOnFilmStep;

    /// <summary>The route of the tour's home steps.</summary>
    [Parameter, EditorRequired] public string HomeUrl { get; set; } = default!;

    /// <summary>The route of the tour's create step.</summary>
    [Parameter, EditorRequired] public string GetStartedUrl { get; set; } = default!;

    /// <summary>Reports when the guide's focus enters the film step and leaves it. Whichever
    /// surface renders the film relies on it to present the film while focused and hand back
    /// to its own copy once done.</summary>
    [Parameter] public EventCallback<bool> OnFilmStepChanged { get; set; }

    /// <summary>Brings the hero into view when a step that shows it is reached. The
    /// page owns scrolling.</summary>
    [Parameter] public EventCallback BringHeroIntoView { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        if (!firstRender)
        {
            return;
        }

        IBonboardingService service = BitBonboarding.GetBonboardingService(services);

        // Reconnecting within the tab resumes the tour as it stood rather than beginning it
        // again.
        IBonboardingTourSession? existing = service.FindSession(Id);
        // StartOnceAsync may return null, for instance when this tour has already been started for
        // the visitor, and nothing further is wired then.
        session = existing ?? await service.StartOnceAsync(
            CreateOnboarding(),
            cancellationToken: CurrentCancellationToken);

        // Disposal during the awaits cancels the token; subscribing after that would attach a
        // handler that Dispose has already passed.
        if (session is null || CurrentCancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Subscribe before the first report so a step change arriving during it still triggers a
        // report.
        session.Changed += OnSessionChanged;
        await ReportFilmStep();
    }

    private void OnSessionChanged(object? sender, BonboardingTourSessionChangedEventArgs args) =>
        _ = InvokeAsync(ReportFilmStep);

    private async Task ReportFilmStep()
    {
        // An ended tour counts as off the film step even when its last step was the film.
        var onFilm = session is { EndReason: null, CurrentStep.Id: FilmStep };
        // Only transitions are reported, so the page hears each enter and leave once, and a first
        // report of false is suppressed.
        if (onFilm == isOnFilmStep)
        {
            return;
        }

        isOnFilmStep = onFilm;
        await OnFilmStepChanged.InvokeAsync(onFilm);
    }

    /// <summary>
    /// Whether the page opened on one of its bands, named by the address's fragment.
    /// </summary>
    private bool OpenedOnABand => new Uri(navigationManager.Uri).Fragment.Length > 1;

    private BonboardingTourDefinition CreateOnboarding() =>
        new()
        {
            Id = Id,
            Version = Version,

            Persist = true,

            MissingTarget = BonboardingMissingTargetBehavior.Hide,

            Labels = new BonboardingLabels
            {
                Next = Localizer["TourNext"],
                Previous = Localizer["TourBack"],
                Skip = Localizer["TourSkip"],
                Done = Localizer["TourDone"],
                Close = Localizer["Close"],
                DialogLabel = Localizer["TourDialogLabel"],
                ProgressFormat = Localizer["TourProgress"],
                StepAnnouncementFormat = Localizer["TourStepAnnouncement"],
                WaitingAnnouncement = Localizer["TourWaiting"],
                ProgressLabel = Localizer["TourProgressLabel"]
            },

            Steps =
            {
                new()
                {
                    // When the address names a band, this step neither anchors to the why section
                    // nor scrolls the hero, leaving the page where it opened.
                    Id = "why",
                    Route = HomeUrl,
                    Target = OpenedOnABand ? BonboardingStepTarget.None : BonboardingStepTarget.Anchor(WhyAnchor),
                    Placement = BonboardingPlacement.Center,
                    OnShown = OpenedOnABand ? null : ShowHero(BringHeroIntoView),
                    Title = Localizer["AppHomeSeeWhatSInItForYou"],
                    Description = Localizer["AppHomeThisPageShowsWhySelvaVexCanBeUseful"]
                },
                new()
                {
                    Id = FilmStep,
                    Route = HomeUrl,
                    Target = BonboardingStepTarget.Css(FilmDialog),
                    MissingTarget = BonboardingMissingTargetBehavior.Show,
                    Scroll = BonboardingScrollMode.Always,
                    SpotlightPadding = 0,
                    Offset = 8,
                    Title = Localizer["AppHomeEveryItemHasAShortVideoLikeThisOne"],
                    Description = Localizer["AppHomeAFewScenesOfYourAppDoingItPressOnAny"]
                },
                new()
                {
                    Id = "create",
                    Route = GetStartedUrl,
                    Target = BonboardingStepTarget.Css(".np-intro"),
                    Title = Localizer["AppHomeThenBuildYourProjectEasily"],
                    Description = Localizer["AppHomeAnswerAFewQuestionsAndPasteOneLine"]
                },
                new()
                {
                    Id = "start",
                    Route = HomeUrl,
                    Target = BonboardingStepTarget.Css(HeroActions),
                    Placement = BonboardingPlacement.Center,
                    OnShown = ShowHero(BringHeroIntoView),
                    Title = Localizer["AppHomeReadyWhenYouAre"],
                    Description = Localizer["AppHomeGetStartedIsAlwaysAtHandAllTheWay"]
                }
            }
        };

    /// <summary>
    /// The callback is captured when the definition is built, so a later change to
    /// BringHeroIntoView does not reach an existing session.
    /// </summary>
    private static Func<BonboardingStepContext, ValueTask> ShowHero(EventCallback bringHeroIntoView) =>
        async _ => await bringHeroIntoView.InvokeAsync();

    public override void Dispose()
    {
        if (session is not null)
        {
            // Unhooking stops the session, which can outlive this component, from calling back
            // into a disposed one.
            session.Changed -= OnSessionChanged;
        }

        base.Dispose();
    }
}
